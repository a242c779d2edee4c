/*
 * Results 0 to 2. Success aliases OK, Warning and PartialFailed alias WARNING, and Error and
 * Failed alias CRITICAL.
 */
namespace Vallalin.Common.Enums;

public enum ScheduleStatus
{
    OK,
    Success = OK,
    WARNING,
    Warning = WARNING,
    PartialFailed = WARNING,
    CRITICAL,
    Error = CRITICAL,
    Failed = CRITICAL
}
