namespace Vallalin.Common.Enums;

/// <summary>
/// Run state of a schedule.
/// </summary>
public enum ScheduleState
{
    Scheduled,
    Executing,
    Stopped
}
