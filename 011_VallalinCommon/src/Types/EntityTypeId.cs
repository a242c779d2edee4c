/*
 * Numeric ids of four entity types, held in writable static fields.
 */
using System;

namespace Vallalin.Common.Types
{
    [Serializable]
    public static class EntityTypeId
    {
        public static int Model = 1;
        public static int Profile = 2;
        public static int Block = 3;
        public static int Variable = 4;
    }
}
