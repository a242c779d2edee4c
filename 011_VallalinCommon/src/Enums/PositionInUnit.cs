namespace Vallalin.Common.Enums;

/// <summary>
/// Half-width slot of a device in a rack unit; stored as text and parsed ignoring case.
/// </summary>
public enum PositionInUnit
{
    Left,
    Right
}
