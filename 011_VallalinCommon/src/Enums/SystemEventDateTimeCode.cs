namespace Vallalin.Common.Enums;

/// <summary>
/// Detail codes for DateTimeChanged events.
/// </summary>
public enum SystemEventDateTimeCode
{
    TimezoneChanged,
    NtpServerOff,
    NtpServerOn,
    NtpServerChanged,
    TimeChanged
}
