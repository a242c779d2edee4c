namespace Vallalin.Common.Profile;

/// <summary>
/// Says whether a transform applies to the source value or to the status.
/// </summary>
public enum TransformMode
{
    Source,
    SOURCE = Source,
    Value = Source,
    Status,
    STATUS = Status,
    /// <summary>
    /// Only the value is transformed (the status is left as collected): the transforms read Source.
    /// </summary>
    ValueOnly = Source,
    /// <summary>
    /// Only the status is transformed.
    /// </summary>
    StatusOnly = Status
}
