/*
 * Codes for date and time setting changes, valued 0 to 4. Each second name is an alias of the code
 * above it.
 */
namespace Vallalin.Common.Enums;

public enum SystemEventDateTimeCode
{
    TimezoneChanged,
    TimezoneChange = TimezoneChanged,
    NtpServerOff,
    DisableNTPSync = NtpServerOff,
    NtpServerOn,
    EnableNTPSync = NtpServerOn,
    NtpServerChanged,
    TimeServerChange = NtpServerChanged,
    TimeChanged,
    DateTimeChange = TimeChanged
}
