/*
 * State of a host validation run: in progress, done or cancelled.
 */
namespace Vallalin.Common.Enums;

public enum HostValidationStatus
{
    InProgress,
    Done,
    Cancelled
}
