/*
 * Id of the local domain, held in a writable static field.
 */
using System;

namespace Vallalin.Common.Types
{
    [Serializable]
    public static class LocalDomain
    {
        public static int Id = 1;
    }
}
