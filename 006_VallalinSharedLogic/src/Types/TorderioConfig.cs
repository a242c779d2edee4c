/*
 * Reads UseTordeRioAsLibrary once at type initialization; an absent setting means true, and a
 * non-boolean value throws.
 */
using System.Configuration;

namespace Vallalin.SharedLogic.Types
{
    public static class TorderioConfig
    {
        public static readonly bool UseAsLibrary = ConfigurationManager.AppSettings["UseTordeRioAsLibrary"] != null ? bool.Parse(ConfigurationManager.AppSettings["UseTordeRioAsLibrary"]): true;
    }
}
