namespace Vallalin.Common.Enums;

public enum SystemEventSeverity
{
    /// <summary>
    /// Aliases share values: Info 0, Warning 1, Error 2, Critical 3.
    /// </summary>
    Info,
    Information = Info,
    Warning,
    Warn = Warning,
    Error,
    Critical
}
