/*
 * States 0 to 2. Active and Ready alias Scheduled, InExecution aliases Executing, and Complete
 * aliases Stopped.
 */
namespace Vallalin.Common.Enums;

public enum ScheduleState
{
    Scheduled,
    Active = Scheduled,
    Ready = Scheduled,
    Executing,
    InExecution = Executing,
    Stopped,
    Complete = Stopped
}
