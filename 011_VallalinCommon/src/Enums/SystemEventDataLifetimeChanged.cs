namespace Vallalin.Common.Enums;

/// <summary>
/// Says which retention period was changed.
/// </summary>
public enum SystemEventDataLifetimeChanged
{
    HostEventLifetimeChanged,
    HostHistoricalDataLifetimeChanged,
    SystemLogLifetimeChanged
}
