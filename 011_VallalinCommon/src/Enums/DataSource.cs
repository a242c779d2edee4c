// ReSharper disable InconsistentNaming
namespace Vallalin.Common.Enums;

/// <summary>
/// Where a device model's data comes from; Real (polled) is the default.
/// </summary>
public enum DataSource
{
    Real,
    SNMP,
    External,
    Api,
    xmlrpc,
    VallalinServerRedundancy,
    /// <summary>
    /// The source of the hosts the collector polls (HostRepository.GetHostsForCollector).
    /// </summary>
    G
}
