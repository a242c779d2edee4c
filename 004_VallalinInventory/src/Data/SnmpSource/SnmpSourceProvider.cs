/*
 * Reads one SNMP OID for a host. The source must have the form snmp:oid:oid, and the runner's
 * response is returned as both Value and OriginValue. The runner call is synchronous and its
 * result is wrapped in a completed Task. Failures of either SnmpException type are logged at Info
 * and turned into an empty ReceivedData instead of propagating.
 */
using System.Threading.Tasks;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Profile;
using Vallalin.Common.Snmp;
using Vallalin.Common.Types;
using Vallalin.Common.Stubs;
using Exception = System.Exception;
using log4net;

namespace Vallalin.Inventory.Data.SnmpSource
{
    public class SnmpSourceProvider : IVallalinSource
    {
        private readonly ISnmpRunner _snmpRunner;
        private readonly ILog _log = LogManager.GetLogger(typeof(SnmpSourceProvider));

        public SnmpSourceProvider(ISnmpRunner snmpRunner)
        {
            _snmpRunner = snmpRunner;
        }

        public Task<ReceivedData> RetrieveDataAsync(string source, string stubSource, HostInfo hostInfo, bool ignoreCache, StubMode stubMode, 
            string statusSource = null, bool extendedLogging = false, bool throwOnError = false)
        {
            // The whole source is lowercased before splitting, so the snmp and oid keywords match
            // in any case; parts after the third are ignored.
            var parts = source?.ToLower().Split(":");
            if (parts.Length < 3)
                throw new HostDataException("snmp command must have exact 3 parts: " + source);
            if (parts[1] != "oid")
                throw new HostDataException("only snmp:oid is supported " + source);
            var oid = parts[2];
            try
            {
                var responses = _snmpRunner.Execute(hostInfo, oid, ignoreCache, extendedLogging);
                return Task.FromResult(new ReceivedData
                {
                    Value = responses,
                    OriginValue = responses
                });
            }
            catch (SnmpSharpNet.SnmpException e)
            {
                _log.Info($"snmp exception {e}'");
                return Task.FromResult(new ReceivedData { });
            }
            catch (Vallalin.Common.Snmp.SnmpException e)
            {
                _log.Info($"snmp exception {e}'");
                return Task.FromResult(new ReceivedData { });
            }
        }
    }
}
