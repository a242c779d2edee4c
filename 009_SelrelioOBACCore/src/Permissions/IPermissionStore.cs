using System;
using System.Threading.Tasks;

namespace Selrelio.OBAC.Core.Permissions
{
    /// <summary>
    /// Permission checks for one user.
    /// </summary>
    public interface IPermissionStore
    {
        Task<bool> CheckActualPermissions(Guid objectTypeId, int objectId, Guid permissionId);
    }
}
