namespace Vallalin.SharedLogic.Schedule;

/// <summary>
/// Values are explicit and contiguous from 0 to 17, so stored numbers keep their meaning; add new
/// members at the end rather than renumbering.
/// </summary>
public enum ScheduleExecutionResult
{
    ActionResultSuccess = 0,
    ProfileNotFound = 1,
    ActionIsNotSupported = 2,
    ControlActionIsNotDefined = 3,
    ActionIsNotExecuted = 4,
    ActionExecutionUnknownError = 5,
    HostStatusIsNotOk = 6,
    HostPowerOff = 7,
    FailToSetFwUpdate = 8,
    FirmwareUpdateIsInProgress = 9,
    RebootActionIsNotFound = 10,
    FwCheckingRuleFailed = 11,
    FirmwareUpdateFailed = 12,
    GuidCheckFailedAfterFwUpdate = 13,
    GuidCheckFailedAfterReboot = 14,
    /// <summary>
    /// ActionResultWarning is 15 while success is 0, so success-like outcomes are not numerically
    /// adjacent.
    /// </summary>
    ActionResultWarning = 15,
    ActionResultTimeout = 16,
    ControlActionIsNotDefinedAndCommandIsTest = 17,
}
