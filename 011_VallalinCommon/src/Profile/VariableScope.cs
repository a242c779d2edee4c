/*
 * Three scopes valued 0 to 2: Sensor, Inventory and Dynamic. Every other name aliases one of them.
 */
namespace Vallalin.Common.Profile;

public enum VariableScope
{
    Sensor,
    SENSORS = Sensor,
    Monitoring = Sensor,
    Global = Sensor,
    Internal = Sensor,
    Inventory,
    INVENTORY = Inventory,
    External = Inventory,
    Dynamic,
    VIRTUAL = Dynamic
}
