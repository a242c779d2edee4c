/*
 * Whether a mapping applies to nothing, a value, or a variable's status.
 */
namespace Vallalin.Inventory.DeviceModels.VarTransformation;

public enum MapUseType
{
    NONE,
    VALUE,
    VARIABLE_STATUS
}
