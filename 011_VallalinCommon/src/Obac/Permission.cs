/*
 * Device permission levels 0 to 3. Nop, Operator and Admin alias None, DEVICE_OPERATOR and
 * DEVICE_ADMIN.
 */
namespace Vallalin.Common.Obac;

/// <summary>
/// Device permissions.
/// </summary>
public enum Permission
{
    None,
    Nop = None,
    DEVICE_OPERATOR,
    Operator = DEVICE_OPERATOR,
    DEVICE_ADMIN,
    Admin = DEVICE_ADMIN,
    Editor
}
