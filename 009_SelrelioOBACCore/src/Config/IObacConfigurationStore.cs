using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Selrelio.OBAC.Core.Config
{
    /// <summary>
    /// Persistent store of subjects, permissions, roles, object types and user grants. A grant
    /// with a null object id applies to every object of its type. Deleting a subject, permission
    /// or object type also deletes the grants that name it.
    /// </summary>
    public interface IObacConfigurationStore
    {
        Task RemoveAllObjectTypes(bool force);
        Task RemoveAllPermissions(bool force);
        Task RemoveAllUserSubjects(bool force);

        Task<IEnumerable<SubjectInfo>> GetAllUserSubjects();
        Task<SubjectInfo> GetUserSubjectById(int subjectId);
        Task<SubjectInfo> GetUserSubjectByExternalIntId(int extId);
        Task<SubjectInfo> GetUserSubjectByExternalStringId(string extId);
        Task AddUserSubject(int subjectId, string description, int? intId, string stringId);
        Task<int> AddUserSubject(string description, int? intId, string stringId);
        Task UpdateUserSubject(int subjectId, string description);
        Task DeleteUserSubject(int subjectId);

        Task<IEnumerable<PermissionInfo>> GetAllPermissions();
        Task<PermissionInfo> GetPermissionById(Guid permissionId);
        Task AddPermission(Guid permissionId, string description);
        Task UpdatePermission(Guid permissionId, string description);
        Task DeletePermission(Guid permissionId);

        Task<IEnumerable<RoleInfo>> GetAllRoles();
        Task<RoleInfo> GetRoleById(Guid roleId);
        Task AddRole(Guid roleId, string description, Guid[] permissionIds);
        Task UpdateRole(Guid roleId, string description, Guid[] permissionIds);
        Task AddPermissionToRole(Guid roleId, Guid permissionId);
        Task DeleteRole(Guid roleId);

        Task<IEnumerable<ObjectTypeInfo>> GetAllObjectTypes();
        Task<ObjectTypeInfo> GetObjectTypeById(Guid objectTypeId);
        Task AddObjectType(Guid objectTypeId, string description);
        Task UpdateObjectType(Guid objectTypeId, string description);
        Task DeleteObjectType(Guid objectTypeId);

        /// <summary>
        /// Id of the grant with exactly this object id (null = the type-wide grant), or null.
        /// </summary>
        Task<int?> GetUserPermission(int subjectId, Guid permissionId, Guid objectTypeId, int? objectId);
        /// <summary>
        /// With replace the user's other grants on the same object go in the same transaction.
        /// </summary>
        Task AddUserPermissions(int subjectId, Guid[] permissionIds, Guid objectTypeId, int? objectId, bool replace);
        Task DeleteUserPermission(int subjectId, Guid permissionId, Guid objectTypeId, int? objectId);
        /// <summary>
        /// Grants on this very object (not type-wide ones), one entry per user.
        /// </summary>
        Task<IEnumerable<UserPermissionInfo>> GetDirectPermissionsOnObject(Guid objectTypeId, int objectId);
    }
}
