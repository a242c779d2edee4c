/*
 * Reads the ExtendedLogging app setting on each call; only the exact lowercase text "true" turns
 * it on, and a missing setting counts as off.
 */
using System.Configuration;

namespace Vallalin.Common.Logging
{
    public static class ExtendedLogging
    {
        public static bool GetExtendedLogging()
        {
            var extendedLogging = ConfigurationManager.AppSettings["ExtendedLogging"] ?? "";
            return extendedLogging == "true";
        }
    }
}
