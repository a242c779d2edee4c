using Vallalin.Common.Snmp;
using torderio.Options;
using SnmpSharpNet;

namespace torderio
{
    public class SnmpTest
    {
        internal static int RunTest(Options2244RKSNMTPTEST opts)
        {
            SnmpBulkClient snmpClient = new SnmpBulkClient();
            System.Collections.Generic.Dictionary<string, string> data = snmpClient.GetData("192.168.1.77", 161, "public", SnmpVersion.Ver1, new System.Collections.Generic.List<string>() { "1.3.6.1.4.1.37449.100.2" });
            foreach (string key in data.Keys)
            {
                System.Console.WriteLine(key + ": " + data[key]);
            }

            return 0;
        }
    }
}
