/*
 * Picks the front or back image of a device model in image lookups.
 */
namespace Vallalin.Dal.DB.Enums;

public enum DeviceImageKind
{
    Front,
    Back
}
