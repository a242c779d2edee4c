/*
 * Performs SNMP gets for a host, either through SnmpBulkClient on port 161 or from per-OID stub
 * data. Execute handles one OID and ExecuteAsync a list. Both map SnmpProtocolVersion "1" and "3"
 * to versions 1 and 3, and any other value, null included, to version 2. In Write mode each live
 * result is saved per OID through the stub service, which Read mode later returns. Extended
 * logging, from config or from the call, times the request.
 */
using Vallalin.Common.Exceptions;
using Vallalin.Common.Logging;
using Vallalin.Common.Services.Config;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Snmp;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.SharedLogic.Services.Stubs;
using log4net;
using System.Diagnostics;

namespace Vallalin.SharedLogic.Polling.Runners
{
    public class SnmpRunner : ISnmpRunner
    {
        private readonly StubProperties _stubProps;
        private readonly SnmpStubService _snmpStubService;
        private readonly bool _configExtendedLogging;

        protected readonly ILog Log = LogManager.GetLogger(typeof(MellanoxXmlRunner));

        public SnmpRunner(ConfigService configService, SnmpStubService snmpStubService)
        {
            _stubProps = configService.StubProps;
            _snmpStubService = snmpStubService;
            _configExtendedLogging = ExtendedLogging.GetExtendedLogging();
        }

        public string Execute(HostInfo hostInfo, string oid, bool ignoreCache, bool extendedLogging = false)
        {
            // The non-short-circuit | gives the same result as || on these bools.
            var extLogging = _configExtendedLogging | extendedLogging;
            Stopwatch? stopWatch = null;
            if (extLogging)
            {
                stopWatch = new Stopwatch();
                stopWatch.Start();
                Log.Debug($"Start Snmp request to '{hostInfo.Hostname}':'{hostInfo.SnmpCommunity}':'{hostInfo.SnmpProtocolVersion}' for '{oid}'");
            }
            
            // Hostname and community are checked before the OID. A missing one throws the
            // not-authorized exception rather than ApplicationException.
            if (string.IsNullOrEmpty(hostInfo.Hostname) || string.IsNullOrEmpty(hostInfo.SnmpCommunity))
            {
                throw new VallalinNotAuthorizedException("snmp host or community is not defined");
            }
            
            if (string.IsNullOrEmpty(oid)) throw new ApplicationException("no snmp request to run");
            string? result = null;
            if (_stubProps.Mode == StubMode.Read)
            {
                result = ReadShellStub(hostInfo, oid);
            }
            else
            {
                var snmpClient = new SnmpBulkClient();
                // For example "1" maps to version 1, while "2c", null or any other text maps to
                // version 2.
                var version = hostInfo.SnmpProtocolVersion switch
                {
                    "1" => SnmpSharpNet.SnmpVersion.Ver1,
                    "3" => SnmpSharpNet.SnmpVersion.Ver3,
                    _ => SnmpSharpNet.SnmpVersion.Ver2
                };
                // 161 is the standard SNMP port; it is fixed here, not taken from hostInfo.
                result = snmpClient.GetData(hostInfo.Hostname, 161, hostInfo.SnmpCommunity, version, oid);
            }

            // A null result is passed to the stub service as it is.
            if (_stubProps.Mode == StubMode.Write)
            {
                WriteShellStub(hostInfo, oid, result);
            }

            if (extLogging)
            {
                stopWatch!.Stop();
                Log.Debug($"Snmp request to '{hostInfo.Hostname}':'{hostInfo.SnmpCommunity}':'{hostInfo.SnmpProtocolVersion}' for '{oid}' executed in {stopWatch.Elapsed.TotalSeconds} seconds");
                Log.Debug($"Result: {result}");
            }

            return result;
        }

        public async Task<Dictionary<string,string>?> ExecuteAsync(HostInfo hostInfo, List<string>? oids, bool ignoreCache, 
            bool extendedLogging = false)
        {
            // Unlike Execute, the community is not checked here, and an empty OID list passes.
            if (oids == null || string.IsNullOrEmpty(hostInfo.Hostname))
            {
                throw new ApplicationException("no snmp request to run");
            }

            var extLogging = _configExtendedLogging | extendedLogging;
            Stopwatch? stopWatch = null;
            if (extLogging)
            {
                stopWatch = new Stopwatch();
                stopWatch.Start();
            }

            Dictionary<string, string>? result = null;
            // Each OID is read from its own stub. A duplicate OID in the list makes ToDictionary
            // throw ArgumentException.
            if (_stubProps.Mode == StubMode.Read)
                result = oids.ToDictionary(
                    x => x,
                    y => ReadShellStub(hostInfo, y)!);
            else
            {
                var snmpClient = new SnmpBulkClient();
                var version = hostInfo.SnmpProtocolVersion switch
                {
                    "1" => SnmpSharpNet.SnmpVersion.Ver1,
                    "3" => SnmpSharpNet.SnmpVersion.Ver3,
                    _ => SnmpSharpNet.SnmpVersion.Ver2
                };
                result = 
                    await snmpClient.GetDataAsync(hostInfo.Hostname, 161, hostInfo.SnmpCommunity, version, oids);
            }

            if (_stubProps.Mode == StubMode.Write)
            {
                // Writes one stub per returned OID, keyed the same way Read mode looks it up.
                foreach ((var key, var value) in result!) WriteShellStub(hostInfo, key, value);
            }

            if (extLogging)
            {
                stopWatch!.Stop();
                Log.Debug(
                    $"Snmp request to '{hostInfo.Hostname}':'{hostInfo.SnmpCommunity}':'{hostInfo.SnmpProtocolVersion}' " +
                    $"executed in {stopWatch.Elapsed.TotalSeconds} seconds");
                // Only the values are logged, not the OIDs they belong to.
                foreach (var key in result!.Keys) Log.Debug("Result for key: " + result[key]);
            }

            return result;
        }

        private string? ReadShellStub(HostInfo hostInfo, string oid)
        {
            return _snmpStubService.ReadData(hostInfo, oid);
        }

        private void WriteShellStub(HostInfo hostInfo, string oid, string? payload)
        {
            _snmpStubService.SaveData(hostInfo, oid, payload);
        }
    }
}
