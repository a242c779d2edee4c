using Vallalin.Common.Enums;

namespace Vallalin.SharedLogic.Schedule
{
    /// <summary>
    /// Host event status of a finished schedule run. The host event stores it as an integer that is
    /// read back as HostStatus, so each name carries the HostStatus value of the same meaning.
    /// </summary>
    public enum HostEvents
    {
        Unknown = HostStatus.Unknown,
        UpdateSuccess = HostStatus.Ok,
        UpdatePartialFailed = HostStatus.Warning,
        UpdateFailed = HostStatus.Error
    }
}
