namespace Vallalin.Common.Enums;

/// <summary>
/// Result level of a schedule run.
/// </summary>
public enum ScheduleStatus
{
    OK,
    WARNING,
    CRITICAL
}
