using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selrelio.OBAC.Core.Hierarchy;
using Selrelio.OBAC.Core.Permissions;

namespace Selrelio.OBAC.Core.Config
{
    /// <summary>
    /// Object-based access control configuration: subjects, permissions, roles, object types,
    /// grants and the permission checks over the catalog hierarchy.
    /// </summary>
    public interface IObacConfiguration
    {
        Task CleanupEntireConfiguration();
        /// <summary>
        /// SubjectTypeEnum has only User, so every subjectType argument can take just one value
        /// today.
        /// </summary>
        Task<IEnumerable<SubjectInfo>> GetAllSubjectsOfType(SubjectTypeEnum subjectType);
        Task<SubjectInfo> GetSubjectById(SubjectTypeEnum subjectType, int subjectId);
        Task<SubjectInfo> GetSubjectByExternalIntId(SubjectTypeEnum subjectType, int extId);
        Task<SubjectInfo> GetSubjectByExternalStringId(SubjectTypeEnum subjectType, string extId);
        /// <summary>
        /// EnsureSubject uses the caller's subject id; CreateSubject lets the store pick one and
        /// returns it.
        /// </summary>
        Task EnsureSubject(SubjectTypeEnum subjectType, int subjectId, string description, int? intId = default(int?), string stringId = null);
        Task<int> CreateSubject(SubjectTypeEnum subjectType, string description, int? intId = default(int?), string stringId = null);
        Task EnsureUser(int userId, string description, int? intId = default(int?), string stringId = null);
        Task<int> CreateUser(string description = null, int? intId = default(int?), string stringId = null);
        /// <summary>
        /// In the store, deleting a subject also deletes every grant that names it.
        /// </summary>
        Task DeleteSubject(SubjectTypeEnum subjectType, int subjectId, bool force = false);
        Task<IEnumerable<PermissionInfo>> GetAllPermissions();
        Task<PermissionInfo> GetPermissionById(Guid permissionId);
        Task EnsurePermission(Guid permissionId, string description, bool force = false);
        Task DeletePermission(Guid permissionId, bool force = false);
        Task<IEnumerable<RoleInfo>> GetAllRoles();
        Task<RoleInfo> GetRoleById(Guid roleId);
        Task EnsureRole(Guid roleId, string description, Guid[] permissionIds, bool force = false);
        /// <summary>
        /// Adds a single permission id, while EnsureRole is given the role's whole list.
        /// </summary>
        Task AddPermissionToRole(Guid roleId, Guid permissionId);
        Task DeleteRole(Guid roleId);
        Task<IEnumerable<ObjectTypeInfo>> GetAllSimpleObjectTypes();
        Task<ObjectTypeInfo> GetSimpleObjectTypeById(Guid objectTypeId);
        Task EnsureSimpleObjectType(Guid objectTypeId, string description, bool force = false);
        Task DeleteSimpleObjectType(Guid objectTypeId, bool force = false);
        /// <summary>
        /// Without objectId the grant is type-wide: it is stored with a null object id and applies
        /// to every object of the type.
        /// </summary>
        Task GivePermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid permissionId);
        Task GivePermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid permissionId, int objectId);
        /// <summary>
        /// Replace variants always need an objectId, because the store's replace mode drops the
        /// user's other grants on one object.
        /// </summary>
        Task ReplacePermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid permissionId, int objectId);
        Task ReplacePermissions(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid[] permissionIds, int objectId);
        Task GivePermissions(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid[] permissionIds, int objectId);
        Task GivePermissions(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid[] permissionIds);
        Task GivePermissionToUser(int subjectId, Guid objectTypeId, Guid permissionId);
        Task GivePermissionToUser(int subjectId, Guid objectTypeId, Guid permissionId, int objectId);
        Task ReplacePermissionToUser(int subjectId, Guid objectTypeId, Guid permissionId, int objectId);
        Task ReplacePermissionsToUser(int subjectId, Guid objectTypeId, Guid[] permissionIds, int objectId);
        Task GivePermissionsToUser(int subjectId, Guid objectTypeId, Guid[] permissionIds);
        Task GivePermissionsToUser(int subjectId, Guid objectTypeId, Guid[] permissionIds, int objectId);
        Task RevokePermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid permissionId);
        Task RevokePermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid permissionId, int objectId);
        Task GiveDynamicReadPermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Expr.PermissionExpr expr);
        Task RevokeDynamicReadPermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId);
        Task<IPermissionStore> GetUserPermissionStore(int userId, Dictionary<string, object> defaultValidationContext = null);
        Task<IPermissionStore> GetUserPermissionStoreByExternalIntId(int extId);
        Task<IPermissionStore> GetUserPermissionStoreByExternalStringId(string extId);
        /// <summary>
        /// The IEntry supplies the object type and id that the other overloads take as separate
        /// arguments.
        /// </summary>
        Task GivePermissionToUser(int userId, IEntry entry, Guid permission);
        Task ReplacePermissionToUser(int userId, IEntry entry, Guid permission);
        Task RevokePermission(int userId, IEntry entry, Guid permission);
        /// <summary>
        /// Whether grants higher up count depends on the object's InheritCatalogPermissions and
        /// each catalog's InheritParentPermissions.
        /// </summary>
        Task<bool> HasPermission(int userId, IObject obj, Guid permission);
        Task<bool> HasPermission(int userId, ICatalog catalog, Guid permission);
        /// <summary>
        /// InDirect overloads take only IObject or ICatalog, the entries that sit in a catalog
        /// chain.
        /// </summary>
        Task<IEnumerable<UserPermissionInfo>> GetDirectPermissions(IEntry entry);
        Task<IEnumerable<UserPermissionInfo>> GetInDirectPermissions(IObject obj);
        Task<IEnumerable<UserPermissionInfo>> GetInDirectPermissions(ICatalog catalog);
    }
}
