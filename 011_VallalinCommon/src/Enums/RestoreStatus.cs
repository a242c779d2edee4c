/*
 * Restore state, from no restore through in progress to Ok or Fail, valued 0 to 3.
 */
namespace Vallalin.Common.Enums;

public enum RestoreStatus
{
    NoRestore,
    InProgress,
    Ok,
    Fail
}
