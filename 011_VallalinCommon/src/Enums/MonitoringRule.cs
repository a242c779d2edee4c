// ReSharper disable InconsistentNaming
namespace Vallalin.Common.Enums;

/// <summary>
/// How a sensor's thresholds are chosen; stored as text and parsed ignoring case.
/// </summary>
public enum MonitoringRule
{
    Auto,
    Manual,
    NONE,
    ALWAYS_OK,
    GreaterThen
}
