/*
 * Sends one SNMP version 1 request for a single OID on port 161 with community "public" and prints
 * each returned key: value pair; the options argument is not read.
 */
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
            // The test device's address; env TORDERIO_SNMP_TEST_HOST or app setting SnmpTestHost points it elsewhere.
            string host = System.Environment.GetEnvironmentVariable("TORDERIO_SNMP_TEST_HOST") ?? System.Configuration.ConfigurationManager.AppSettings["SnmpTestHost"] ?? "192.168.1.77";
            System.Collections.Generic.Dictionary<string, string> data = snmpClient.GetData(host, 161, "public", SnmpVersion.Ver1, new System.Collections.Generic.List<string>() { "1.3.6.1.4.1.37449.100.2" });
            // Prints in the dictionary's enumeration order, one line per returned entry; an empty
            // result prints nothing and still returns 0.
            foreach (string key in data.Keys)
            {
                System.Console.WriteLine(key + ": " + data[key]);
            }

            return 0;
        }
    }
}
