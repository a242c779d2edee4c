using System;

namespace Vallalin.Common.Enums;

/// <summary>
/// Bit flags, so a subscriber can combine events. New events take the next free bit after 64.
/// </summary>
[Flags]
public enum SubscriptionEvents : long
{
    None = 0,
    StartMonitoring = 1,
    HostStatusChanged = 2,
    HostRegistered = 4,
    HostActivated = 8,
    HostDeactivated = 16,
    HostParametersChanged = 32,
    ScheduleCommandExecuted = 64,
    ParameterStatusChangedToOk = 128,
    ParameterStatusChangedToWarning = 256,
    ParameterStatusChangedToCritical = 512,
    CHANGED_TO_NOT_CONNECTED = 1024,
    CHANGED_TO_NOT_AUTHORIZED = 2048,
    CHANGED_TO_POWER_OFF = 4096,
    CHANGED_TO_SERVICE_MODE = 8192,
    HOST_STATUS_CHANGED_TO_COLLECTOR_FAIL = 16384,
    HOST_STATUS_CHANGED_TO_NO_COLLECTOR_DATA = 32768,
    INVALID_TRY_REF = 65536,
    STATUS_NORMALIZATION = 131072,
    MEDIA_ERROR = 262144,
    JbodAttached = 524288,
    JbodDetached = 1048576,
    FirmwareUpdateEnded = 2097152,

    // Names the callers use for the events above.
    START_MONITORING = StartMonitoring,
    HostStartMonitoring = StartMonitoring,
    ChangeStatus = HostStatusChanged,
    ActivationRemoteHost = HostActivated,
    DeactivationRemoteHost = HostDeactivated,
    ChangeParameters = HostParametersChanged,
    Schedule = ScheduleCommandExecuted,
    HostFirmwareUpdated = FirmwareUpdateEnded
}
