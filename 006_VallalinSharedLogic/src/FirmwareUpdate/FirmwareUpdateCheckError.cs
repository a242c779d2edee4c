namespace Vallalin.SharedLogic.FirmwareUpdate;

/// <summary>
/// The step of a firmware update that failed; the schedule reports each one with its own result.
/// </summary>
public enum FirmwareUpdateCheckError
{
    FwUpdate,
    GuidCheckAfterFwUpdate,
    Reboot,
    GuidCheckAfterReboot,
    FwCheckRule
}
