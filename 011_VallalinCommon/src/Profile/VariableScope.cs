namespace Vallalin.Common.Profile;

/// <summary>
/// Sensor, inventory or dynamic variable.
/// </summary>
public enum VariableScope
{
    Sensor,
    Inventory,
    Dynamic
}
