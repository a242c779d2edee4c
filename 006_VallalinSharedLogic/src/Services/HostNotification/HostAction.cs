namespace Vallalin.SharedLogic.Services.HostNotification;

/// <summary>
/// UpdatedForce is an update that sets itself apart from a plain Updated.
/// </summary>
public enum HostAction
{
    Added,
    Removed,
    Updated,
    UpdatedForce,
    // Names the Collector uses for the same actions.
    Create = Added,
    Add = Added,
    Delete = Removed,
    Update = Updated,
    Poll = UpdatedForce
}
