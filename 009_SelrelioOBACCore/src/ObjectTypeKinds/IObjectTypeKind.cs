using System;
using System.Threading.Tasks;

namespace Selrelio.OBAC.Core.ObjectTypeKinds
{
    /// <summary>
    /// A kind of object type that owns some object type ids and stores grants on them.
    /// </summary>
    public interface IObjectTypeKind
    {
        Task<bool> IsMineType(Guid objectTypeId);
        Task AddUserPermissionsToAnObject(int subjectId, Guid[] permissionIds, Guid objectTypeId, int? objectId, bool replace);
        Task DeleteUserPermission(int subjectId, Guid permissionId, Guid objectTypeId, int objectId);
    }
}
