namespace Vallalin.Common.Enums;

/// <summary>
/// Unknown is 0, the default until a rule decides.
/// </summary>
public enum FirmwareUpdateStatus
{
    Unknown,
    InProgress = Unknown,
    Success,
    Fail,
    Failed = Fail,
    Interrupted
}
