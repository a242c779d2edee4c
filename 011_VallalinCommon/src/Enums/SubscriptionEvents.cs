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
    ScheduleCommandExecuted = 64
}
