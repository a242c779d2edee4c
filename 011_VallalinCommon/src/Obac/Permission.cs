namespace Vallalin.Common.Obac;

/// <summary>
/// Device permissions.
/// </summary>
public enum Permission
{
    /// <summary>
    /// Ordered from no rights to full admin.
    /// </summary>
    None,
    DEVICE_OPERATOR,
    DEVICE_ADMIN
}
