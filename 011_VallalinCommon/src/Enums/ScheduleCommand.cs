/*
 * Commands a schedule can run, numbered 0 to 5 in declared order.
 */
namespace Vallalin.Common.Enums;

public enum ScheduleCommand
{
    PowerOff,
    ExecuteScript,
    PowerOn,
    Reload,
    FirmwareUpdate,
    Test
}
