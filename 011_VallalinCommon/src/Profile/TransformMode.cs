namespace Vallalin.Common.Profile;

/// <summary>
/// Says whether a transform applies to the source value or to the status.
/// </summary>
public enum TransformMode
{
    Source,
    Status
}
