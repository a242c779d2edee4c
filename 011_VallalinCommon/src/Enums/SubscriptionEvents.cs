/*
 * Bit flags, stored in a long, for the events a subscription covers, combined with bitwise OR.
 * Each base event has its own power of two from 1 to 2097152. Alias names share a base event's bit
 * rather than adding a new one, so testing START_MONITORING tests bit 1.
 */
using System;

namespace Vallalin.Common.Enums;

[Flags]
public enum SubscriptionEvents : long
{
    None = 0,
    StartMonitoring = 1,
    HostStartMonitoring = StartMonitoring,
    START_MONITORING = StartMonitoring,
    HostStatusChanged = 2,
    ChangeStatus = HostStatusChanged,
    HostRegistered = 4,
    HostActivated = 8,
    ActivationRemoteHost = HostActivated,
    HostDeactivated = 16,
    DeactivationRemoteHost = HostDeactivated,
    HostParametersChanged = 32,
    ChangeParameters = HostParametersChanged,
    ScheduleCommandExecuted = 64,
    Schedule = ScheduleCommandExecuted,
    /// <summary>
    /// Subscribing to OK, Warning and Critical parameter changes gives 128 | 256 | 512 = 896.
    /// </summary>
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
    HostFirmwareUpdated = FirmwareUpdateEnded,
}
