namespace Vallalin.Common.Enums;

/// <summary>
/// COLLECTING_DATA is 0, so it is the default until data arrives.
/// </summary>
public enum HostStatus
{
    COLLECTING_DATA,
    OK,
    WARNING,
    CRITICAL
}
