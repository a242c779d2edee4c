/*
 * Translates SNMP version values between the numeric strings "0", "1", "2" and the labels "V1",
 * "V2C", "V3", in both directions; matching is case-sensitive, and any other input, null included,
 * is returned unchanged.
 */
namespace Vallalin.Common.Snmp
{
    public static class SnmpConverter
    {
        public static string ToGuiSnmpVersion(string snmpVersion)
        {
            switch (snmpVersion)
            {
                case "0" : return "V1";
                case "1" : return "V2C";
                case "2" : return "V3";
                default: return snmpVersion;
            }
        }

        public static string ToDbSnmpVersion(string snmpVersion)
        {
            switch (snmpVersion)
            {
                case "V1" : return "0";
                case "V2C" : return "1";
                case "V3" : return "2";
                default: return snmpVersion;
            }
        }

    }
}
