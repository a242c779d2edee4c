namespace Vallalin.Dal.DB.Enums;

/// <summary>
/// Static, Dynamic and Tag are aliases; Dynamic and Tag both equal DYNAMIC, value 1.
/// </summary>
public enum Nature
{
    STATIC,
    DYNAMIC,
    SIMPLE,
    HardwareSensor,
    Unknown,
    INVENTORY_AND_ADDITIONAL,
    Static = STATIC,
    Dynamic = DYNAMIC,
    Tag = DYNAMIC
}
