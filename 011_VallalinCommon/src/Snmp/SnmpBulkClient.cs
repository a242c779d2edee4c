using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SnmpSharpNet;

namespace Vallalin.Common.Snmp;

/// <summary>
/// Reads OID values from a host over SNMP (v1/v2c) in one Get request. Results are keyed by the
/// OIDs as the caller gave them; an OID the agent has no value for is left out.
/// </summary>
public class SnmpBulkClient
{
    public int TimeoutMs { get; set; } = 2000;
    public int Retries { get; set; } = 1;

    /// <summary>
    /// Value of one OID as text; SnmpException when the agent has none.
    /// </summary>
    public string GetData(string host, int port, string community, SnmpVersion version, string oid)
    {
        var result = GetData(host, port, community, version, new List<string> { oid });
        return result.TryGetValue(oid, out var value)
            ? value
            : throw new Vallalin.Common.Snmp.SnmpException($"no value for {oid} from {host}");
    }

    public Dictionary<string, string> GetData(string host, int port, string community, SnmpVersion version, List<string> oids)
    {
        var result = new Dictionary<string, string>();
        if (oids.Count == 0) return result;
        var values = new SimpleSnmp(host, port, community, TimeoutMs, Retries).Get(version, oids.Select(x => x.Trim().TrimStart('.')));
        foreach (var oid in oids.Distinct())
        {
            if (values.TryGetValue(oid.Trim().TrimStart('.'), out var value)) result[oid] = value;
        }
        return result;
    }

    public Task<Dictionary<string, string>> GetDataAsync(string host, int port, string community, SnmpVersion version, List<string> oids) =>
        Task.Run(() => GetData(host, port, community, version, oids));
}
