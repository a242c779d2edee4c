/*
 * Derives a protocol name from a data source string by its prefix. It returns null for null or
 * empty input and throws for anything it does not recognize.
 */
using System;

namespace Vallalin.Inventory.Parsing
{
    public static class ProtocolParser
    {
        public static string Parse(string source)
        {
            if (string.IsNullOrEmpty(source)) return null;

            // This runs first, and ipmi also matches when ipmitool or torderio appears anywhere in
            // the string.
            if (source.StartsWith("ipmi") || source.Contains("ipmitool") || source.Contains("torderio")) return "ipmi";
            if (source.StartsWith("snmp")) return "snmp";
            // netappfas must be tested before netapp, because every netappfas source also starts
            // with netapp.
            if (source.StartsWith("netappfas")) return "netappfas";
            if (source.StartsWith("netapp")) return "netapp";
            if (source.StartsWith("rest")) return "rest";
            if (source.StartsWith("mlnxxml")) return "mlnxxml";
            if (source.StartsWith("mlnxjson")) return "mlnxjson";
            if (source.StartsWith("redfish")) return "redfish";
            if (source.StartsWith("raidix")) return "raidix";
            if (source.StartsWith("echo")) return "echo";
            // Only checked after every prefix test fails, so a source starting with a known prefix
            // wins even if it contains "solnorio".
            if (source.Contains("solnorio")) return "custom";
            
            throw new NotSupportedException("Can not extract protocol from the following source: " + source);
        }
    }
}
