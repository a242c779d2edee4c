/*
 * Target types for value conversion; DateTime is the only member.
 */
namespace Vallalin.Inventory.DeviceModels.VarTransformation;

public enum ConvertDestEnum
{
    DateTime
}
