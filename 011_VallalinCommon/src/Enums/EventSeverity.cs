// ReSharper disable InconsistentNaming
namespace Vallalin.Common.Enums;

/// <summary>
/// Each upper-case name has a mixed-case alias with the same value: INFO 0, WARNING 1, CRITICAL 2.
/// </summary>
public enum EventSeverity
{
    INFO,
    Info = INFO,
    WARNING,
    Warning = WARNING,
    CRITICAL,
    Critical = CRITICAL
}
