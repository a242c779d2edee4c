namespace Selrelio.OBAC.Core.Expr
{
    /// <summary>
    /// Condition of a dynamic read permission; dynamic permissions are not implemented yet
    /// (ObacConfigurationImpl.GiveDynamicReadPermission throws).
    /// </summary>
    public class PermissionExpr
    {
    }
}
