namespace Vallalin.Common.Enums;

/// <summary>
/// Turns the identify (UID) light on or off.
/// </summary>
public enum IdentifyCommand
{
    On,
    Off
}
