/*
 * Codes for changes to data lifetime settings. Each alias shares the code above it, so the codes
 * run 0 to 3.
 */
namespace Vallalin.Common.Enums;

public enum SystemEventDataLifetimeChanged
{
    HostEventLifetimeChanged,
    LifetimeEventHistoryData = HostEventLifetimeChanged,
    HostHistoricalDataLifetimeChanged,
    LifetimeHostHistoryData = HostHistoricalDataLifetimeChanged,
    SystemLogLifetimeChanged,
    LogFilesMaxAge = SystemLogLifetimeChanged,
    MobileHostCommandsDisabledChanged
}
