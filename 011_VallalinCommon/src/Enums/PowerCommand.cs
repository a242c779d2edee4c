namespace Vallalin.Common.Enums;

public enum PowerCommand
{
    /// <summary>
    /// On is 0, so an unset command means On.
    /// </summary>
    On,
    Off
}
