/*
 * Implements the OBAC configuration API over an IObacConfigurationStore, with an in-memory cache
 * in front of subject and direct-permission lookups. Subject, permission and role calls go to the
 * store, and the Ensure methods check what exists first so they can be repeated. Simple object
 * type calls are delegated to a SimpleObjectType kind. Grants and revokes first resolve the object
 * type kind that claims the type id, invalidate the cache for the subject, type and object
 * concerned, then write through the kind or the store. Permission checks and inherited-permission
 * queries walk up catalog parents while each level has InheritParentPermissions set, using
 * UserPermissionStore instances that share this object's cache and runtime type registry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selrelio.OBAC.Core.ObjectTypeKinds;
using Selrelio.OBAC.Core.Permissions;
using Selrelio.OBAC.Core.Permissions.Backends;
using Selrelio.OBAC.Core.Permissions.Backends.InMemory;
using Selrelio.OBAC.Core.Hierarchy;

namespace Selrelio.OBAC.Core.Config.Impl
{
    public class ObacConfigurationImpl : IObacConfiguration, IConfigurationStoreInternal
    {
        private readonly IObacConfigurationStore _store;
        private SimpleObjectType _simpleObjectType;
        private TreeObjectType TreeObjectType;
        /// <summary>
        /// Object type kinds searched by GetObjectTypeBackend. InitObjectTypes puts only
        /// _simpleObjectType in it, so TreeObjectType is never returned by that search.
        /// </summary>
        private IObjectTypeKind[] ObjectTypes;
        /// <summary>
        /// One cache per configuration instance, shared by every UserPermissionStore this class
        /// creates. The write methods below invalidate it before they change the store.
        /// </summary>
        private IObacCacheBackend _cacheBackend = new InMemoryObacCacheBackend();

        /// <summary>
        /// Maps a runtime entity type to its ObjectInfo. RegisterRuntimeObjectType fills it, and
        /// GetUserPermissionStore hands it to each UserPermissionStore.
        /// </summary>
        private ConcurrentDictionary<Type, ObjectInfo> _runtimeObjectConfiguration =
            new ConcurrentDictionary<Type, ObjectInfo>();

        public ObacConfigurationImpl(IObacConfigurationStore store)
        {
            // Each kind is given the store argument directly, so it does not depend on _store
            // being assigned first.
            InitObjectTypes(store);
            _store = store;
        }

        private void InitObjectTypes(IObacConfigurationStore store)
        {
            _simpleObjectType = new SimpleObjectType(store);
            TreeObjectType = new TreeObjectType(store);
            ObjectTypes = new IObjectTypeKind[]
            {
                _simpleObjectType
            }.ToArray();
        }

        /// <summary>
        /// Every kind in ObjectTypes is asked at the same time whether it owns objectTypeId. The
        /// first kind in array order that answers true is returned, and an id that no kind claims
        /// throws ObacException. The grant and revoke methods call this even when they ignore the
        /// result, so an unregistered type id fails before any store change.
        /// </summary>
        private async Task<IObjectTypeKind> GetObjectTypeBackend(Guid objectTypeId)
        {
            var otTypesTasks = ObjectTypes.Select(ot => ot.IsMineType(objectTypeId)).ToArray();
            await Task.WhenAll(otTypesTasks);
            var otTypes = otTypesTasks.Select(t => t.Result).ToArray();
            if (otTypes.Length > 1)
                throw new ObacException("Given Object Type Id registered more then once: " + objectTypeId);
            var i = 0;
            foreach (var be in ObjectTypes)
            {
                if (otTypesTasks[i].Result)
                    return be;
                i++;
            }

            throw new ObacException("Object Type Id not registered: " + objectTypeId);
        }

        /// <summary>
        /// Clears object types, permissions and user subjects from the store, in that order.
        /// _cacheBackend is not touched here.
        /// </summary>
        public async Task CleanupEntireConfiguration()
        {
            await _store.RemoveAllObjectTypes(true);
            await _store.RemoveAllPermissions(true);
            await _store.RemoveAllUserSubjects(true);
        }

        /// <summary>
        /// Reads straight from the store; the cache is neither consulted nor filled.
        /// </summary>
        public async Task<IEnumerable<SubjectInfo>> GetAllSubjectsOfType(SubjectTypeEnum subjectType)
        {
            EnsureSubjectType(subjectType);
            return await _store.GetAllUserSubjects();
        }

        /// <summary>
        /// Looks in the cache first, then in the store. A hit in the store is returned without
        /// being written to the cache, and null comes back when neither has the id.
        /// </summary>
        public async Task<SubjectInfo> GetSubjectById(SubjectTypeEnum subjectType, int subjectId)
        {
            EnsureSubjectType(subjectType);
            var user = _cacheBackend.GetUserById(subjectId);
            if (user == null)
            {
                user = await _store.GetUserSubjectById(subjectId);
            }

            return user;
        }

        /// <summary>
        /// Same cache-then-store lookup as GetSubjectById, keyed by the external integer id; the
        /// string overload below works the same way.
        /// </summary>
        public async Task<SubjectInfo> GetSubjectByExternalIntId(SubjectTypeEnum subjectType, int extId)
        {
            EnsureSubjectType(subjectType);    
            var i = _cacheBackend.GetUserByExternalIntId(extId);
            if (i == null)
                i = await _store.GetUserSubjectByExternalIntId(extId);
            return i;
        }

        public async Task<SubjectInfo> GetSubjectByExternalStringId(SubjectTypeEnum subjectType, string extId)
        {
            EnsureSubjectType(subjectType);    
            var i = _cacheBackend.GetUserByExternalStringId(extId);
            if (i == null)
                i = await _store.GetUserSubjectByExternalStringId(extId);
            return i;
        }

        /// <summary>
        /// Only User subjects are handled, and every other value throws NotImplementedException.
        /// Each subject method calls this as its first step.
        /// </summary>
        private void EnsureSubjectType(SubjectTypeEnum subjectType)
        {
            if (subjectType == SubjectTypeEnum.User)
                return;
            throw new NotImplementedException("Unsupported subject type: " + subjectType);
        }

        /// <summary>
        /// Idempotent. A missing subject is added under the caller's id and placed in the cache. An
        /// existing subject only has its description updated, so intId and stringId are not changed
        /// for it.
        /// </summary>
        public async Task EnsureSubject(SubjectTypeEnum subjectType, int subjectId, string description, int? intId = default(int?), string stringId = null)
        {
            EnsureSubjectType(subjectType);
            var perm = await _store.GetUserSubjectById(subjectId);
            if (perm == null)
            {
                // Drops any cached entry for subjectId before the new SubjectInfo is stored.
                _cacheBackend.Invalidate(subjectId, null, null);
                await _store.AddUserSubject(subjectId, description, intId, stringId);
                _cacheBackend.SetUserId(new SubjectInfo()
                {
                    Description = description,
                    ExternalIntId = intId,
                    ExternalStringId = stringId,
                    SubjectId = subjectId,
                    SubjectType = SubjectTypeEnum.User
                });
            }
            else
            {
                await _store.UpdateUserSubject(subjectId, description);
            }
        }

        /// <summary>
        /// Unlike EnsureSubject, the store chooses the id here. That id is then cached with the
        /// given external ids and returned.
        /// </summary>
        public async Task<int> CreateSubject(SubjectTypeEnum subjectType, string description, int? intId = default(int?), string stringId = null)
        {
            EnsureSubjectType(subjectType);
            var subjectId = await _store.AddUserSubject(description, intId, stringId);
            _cacheBackend.Invalidate(subjectId, null, null);
            _cacheBackend.SetUserId(new SubjectInfo()
            {
                Description = description,
                ExternalIntId = intId,
                ExternalStringId = stringId,
                SubjectId = subjectId,
                SubjectType = SubjectTypeEnum.User
            });
            return subjectId;
        }

        /// <summary>
        /// This wrapper and CreateUser fix the subject type to User.
        /// </summary>
        public Task EnsureUser(int userId, string description, int? intId = default(int?), string stringId = null)
        {
            return EnsureSubject(SubjectTypeEnum.User,userId, description, intId, stringId);
        }

        public Task<int> CreateUser(string description = null, int? intId = default(int?), string stringId = null)
        {
            return CreateSubject(SubjectTypeEnum.User, description,intId,stringId);
        }

        /// <summary>
        /// The cache entry is dropped before the store delete runs.
        /// </summary>
        public async Task DeleteSubject(SubjectTypeEnum subjectType, int subjectId, bool force = false)
        {
            EnsureSubjectType(subjectType);
            _cacheBackend.Invalidate(subjectId, null, null);
            await _store.DeleteUserSubject(subjectId);
        }

        public async Task<IEnumerable<PermissionInfo>> GetAllPermissions()
        {
            return await _store.GetAllPermissions();
        }

        public async Task<PermissionInfo> GetPermissionById(Guid permissionId)
        {
            return await _store.GetPermissionById(permissionId);
        }

        /// <summary>
        /// Can be repeated. An absent permission is added. A present one is overwritten only when
        /// force is true; otherwise a different description throws ObacException and an equal one
        /// does nothing. Example: the stored description is "Read" and the call passes "View": with
        /// force false it throws, with force true it becomes "View".
        /// </summary>
        public async Task EnsurePermission(Guid permissionId, string description, bool force = false)
        {
            var perm = await _store.GetPermissionById(permissionId);
            if (perm == null)
            {
                await _store.AddPermission(permissionId, description);
            }
            else
            {
                if (force)
                {
                    await _store.UpdatePermission(permissionId, description);
                }
                else
                {
                    if (perm.Description != description)
                        throw new ObacException($"EnsurePermission {permissionId}: name differs current {description} was {perm.Description}");
                }
            }
        }

        public async Task DeletePermission(Guid permissionId, bool force = false)
        {
            await _store.DeletePermission(permissionId);
        }

        public async Task<IEnumerable<RoleInfo>> GetAllRoles()
        {
            return await _store.GetAllRoles();
        }

        public async Task<RoleInfo> GetRoleById(Guid roleId)
        {
            return await _store.GetRoleById(roleId);
        }

        /// <summary>
        /// Same rules as EnsurePermission, but a role also counts as different when
        /// GuidUtils.ListDiffers reports that its stored permission list differs from
        /// permissionIds.
        /// </summary>
        public async Task EnsureRole(Guid roleId, string description, Guid[] permissionIds, bool force = false)
        {
            var perm = await _store.GetRoleById(roleId);
            if (perm == null)
            {
                await _store.AddRole(roleId, description, permissionIds);
            }
            else
            {
                if (force)
                {
                    await _store.UpdateRole(roleId, description, permissionIds);
                }
                else
                {
                    if (perm.Description != description ||
                        GuidUtils.ListDiffers(permissionIds, perm.PermissionIds))
                        throw new ObacException($"EnsureRole {roleId}: differs current {description} was {perm.Description}");
                }
            }
        }

        public async Task AddPermissionToRole(Guid roleId, Guid permissionId)
        {
            await _store.AddPermissionToRole(roleId, permissionId);
        }

        public async Task DeleteRole(Guid roleId)
        {
            await _store.DeleteRole(roleId);
        }

        public async Task<IEnumerable<ObjectTypeInfo>> GetAllSimpleObjectTypes()
        {
            return await _simpleObjectType.GetAllSimpleObjectTypes();
        }

        public async Task<ObjectTypeInfo> GetSimpleObjectTypeById(Guid objectTypeId)
        {
            return await _simpleObjectType.GetSimpleObjectTypeById(objectTypeId);
        }

        public async Task EnsureSimpleObjectType(Guid objectTypeId, string description, bool force = false)
        {
            await _simpleObjectType.EnsureSimpleObjectType(objectTypeId, description, force);
        }

        public async Task DeleteSimpleObjectType(Guid objectTypeId, bool force = false)
        {
            await _simpleObjectType.DeleteSimpleObjectType(objectTypeId, force);
        }
        
        /// <summary>
        /// Type-wide grant, passing null as the object id. If the same grant already exists this
        /// does nothing. Otherwise the cache is invalidated for this subject and type, and the kind
        /// adds the permission with its last argument false.
        /// </summary>
        public async Task GivePermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid permissionId)
        {
            if (subjectType != SubjectTypeEnum.User)
                throw new NotImplementedException();
            var be = await GetObjectTypeBackend(objectTypeId);
            var permId =
                await _store.GetUserPermission(subjectId, permissionId, objectTypeId, null);
            if (permId != null)
                return;
            _cacheBackend.Invalidate(subjectId, objectTypeId, null);
            await be.AddUserPermissionsToAnObject(subjectId, new[] {permissionId}, objectTypeId, null,
                false);
        }
        /// <summary>
        /// Same as the type-wide grant, but scoped to objectId, with cache invalidation for that
        /// object.
        /// </summary>
        public async Task GivePermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid permissionId, int objectId)
        {
            if (subjectType != SubjectTypeEnum.User)
                throw new NotImplementedException();
            var be = await GetObjectTypeBackend(objectTypeId);
            var permId = 
                await _store.GetUserPermission(subjectId, permissionId, objectTypeId, objectId);
            if (permId != null)
                return;
            _cacheBackend.Invalidate(subjectId, objectTypeId, objectId);
            await be.AddUserPermissionsToAnObject(subjectId, new[] {permissionId}, objectTypeId, objectId,
                false);
        }

        /// <summary>
        /// Passes true as the last argument where GivePermission passes false. It still returns
        /// early when this exact permission is already granted on the object, and the kind is not
        /// called in that case.
        /// </summary>
        public async Task ReplacePermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid permissionId, int objectId)
        {
            if (subjectType != SubjectTypeEnum.User)
                throw new NotImplementedException();
            var be = await GetObjectTypeBackend(objectTypeId);
            var permId =
                await _store.GetUserPermission(subjectId, permissionId, objectTypeId, objectId);
            if (permId != null)
                return;
            _cacheBackend.Invalidate(subjectId, objectTypeId, objectId);
            await be.AddUserPermissionsToAnObject(subjectId, new[] {permissionId}, objectTypeId, objectId,
                true);
        }

        /// <summary>
        /// No existence check: the cache is always invalidated, and the whole permissionIds array
        /// goes to the kind with the last argument true.
        /// </summary>
        public async Task ReplacePermissions(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid[] permissionIds, int objectId)
        {
            if (subjectType != SubjectTypeEnum.User)
                throw new NotImplementedException();
            var be = await GetObjectTypeBackend(objectTypeId);

            _cacheBackend.Invalidate(subjectId, objectTypeId, objectId);
            await be.AddUserPermissionsToAnObject(subjectId, permissionIds, objectTypeId, objectId,
                true);
        }

        /// <summary>
        /// Grants one permission at a time in array order, each through the checked single grant.
        /// Permissions already held are skipped, and an empty array does nothing.
        /// </summary>
        public async Task GivePermissions(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid[] permissionIds, int objectId)
        {
            foreach (var permissionId in permissionIds)
            {
                await GivePermission(subjectType, subjectId, objectTypeId, permissionId, objectId);
            }
        }

        public async Task GivePermissions(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid[] permissionIds)
        {
            foreach (var permissionId in permissionIds)
            {
                await GivePermission(subjectType, subjectId, objectTypeId, permissionId);
            }
        }

        public Task GivePermissionToUser(int subjectId, Guid objectTypeId, Guid permissionId)
        {
            return GivePermission(SubjectTypeEnum.User, subjectId, objectTypeId, permissionId);
        }

        public Task GivePermissionToUser(int subjectId, Guid objectTypeId, Guid permissionId, int objectId)
        {
            return GivePermission(SubjectTypeEnum.User, subjectId, objectTypeId, permissionId, objectId);
        }

        public Task ReplacePermissionToUser(int subjectId, Guid objectTypeId, Guid permissionId, int objectId)
        {
            return ReplacePermission(SubjectTypeEnum.User, subjectId, objectTypeId, permissionId, objectId);
        }

        public Task ReplacePermissionsToUser(int subjectId, Guid objectTypeId, Guid[] permissionIds, int objectId)
        {
            return ReplacePermissions(SubjectTypeEnum.User, subjectId, objectTypeId, permissionIds, objectId);
        }

        public Task GivePermissionsToUser(int subjectId, Guid objectTypeId, Guid[] permissionIds)
        {
            return GivePermissions(SubjectTypeEnum.User, subjectId, objectTypeId, permissionIds);
        }

        public Task GivePermissionsToUser(int subjectId, Guid objectTypeId, Guid[] permissionIds, int objectId)
        {
            return GivePermissions(SubjectTypeEnum.User, subjectId, objectTypeId, permissionIds, objectId);
        }

        /// <summary>
        /// Type-level revoke. The kind lookup only validates the type id, and the delete goes to
        /// the store directly. A permission that was not granted returns without touching the
        /// cache.
        /// </summary>
        public async Task RevokePermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid permissionId)
        {
            if (subjectType != SubjectTypeEnum.User)
                throw new NotImplementedException();
            
            await GetObjectTypeBackend(objectTypeId);
            var permId = 
                await _store.GetUserPermission(subjectId, permissionId, objectTypeId, null);
            if (permId == null)
                return;
            _cacheBackend.Invalidate(subjectId, objectTypeId, null);
            await _store.DeleteUserPermission(subjectId, permissionId, objectTypeId, null);
        }
        /// <summary>
        /// Object-level revoke deletes through the resolved kind rather than the store, after the
        /// same existence check and cache invalidation.
        /// </summary>
        public async Task RevokePermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId, Guid permissionId, int objectId)
        {
            if (subjectType != SubjectTypeEnum.User)
                throw new NotImplementedException();
            var be = await GetObjectTypeBackend(objectTypeId);
            var permId = 
                await _store.GetUserPermission(subjectId, permissionId, objectTypeId, objectId);
            if (permId == null)
                return;
            _cacheBackend.Invalidate(subjectId, objectTypeId, objectId);
            await be.DeleteUserPermission(subjectId, permissionId, objectTypeId, objectId
            );
        }

        public Task GiveDynamicReadPermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId,
            Expr.PermissionExpr expr)
        {
            throw new NotImplementedException();
        }

        public Task RevokeDynamicReadPermission(SubjectTypeEnum subjectType, int subjectId, Guid objectTypeId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds a new UserPermissionStore on every call, synchronously, and returns it as a
        /// completed task.
        /// </summary>
        public Task<IPermissionStore> GetUserPermissionStore(int userId, Dictionary<string, object> defaultValidationContext = null)
        {
            return Task.FromResult(new UserPermissionStore(_cacheBackend, userId, _runtimeObjectConfiguration,_store, defaultValidationContext) as IPermissionStore);
        }

        /// <summary>
        /// Throws ObacException instead of returning null when the external id is in neither the
        /// cache nor the store; the string overload does the same.
        /// </summary>
        public async Task<IPermissionStore> GetUserPermissionStoreByExternalIntId(int extId)
        {
            var user = _cacheBackend.GetUserByExternalIntId(extId);
            if (user == null)
            {
                user = await _store.GetUserSubjectByExternalIntId(extId);
                if (user == null)
                    throw new ObacException("User's External Id not found: " + extId);
            }
            
            return await GetUserPermissionStore(user.SubjectId, null);
        }

        public async Task<IPermissionStore> GetUserPermissionStoreByExternalStringId(string extId)
        {
            var user = _cacheBackend.GetUserByExternalStringId(extId);
            if (user == null)
            {
                user = await _store.GetUserSubjectByExternalStringId(extId);
                if (user == null)
                    throw new ObacException($"User's External Id not found: '{extId}'");
            }
            
            return await GetUserPermissionStore(user.SubjectId, null);
        }

        /// <summary>
        /// A second registration for the same runtime type throws, and the first ObjectInfo stays.
        /// </summary>
        public void RegisterRuntimeObjectType(ObjectInfo objectInfo)
        {
            if (_runtimeObjectConfiguration.ContainsKey(objectInfo.RuntimeEntityType))
                throw new ObacException($"ObjectType {objectInfo.RuntimeEntityType} already registered");
            _runtimeObjectConfiguration[objectInfo.RuntimeEntityType] = objectInfo;
        }

        /// <summary>
        /// The entry overloads pass entry.Type as the object type id and entry.Id as the object id.
        /// </summary>
        public Task GivePermissionToUser(int userId, IEntry entry, Guid permission)
        {
            return GivePermissionToUser(userId, entry.Type, permission, entry.Id);
        }

        public Task ReplacePermissionToUser(int userId, IEntry entry, Guid permission)
        {
            return ReplacePermissionToUser(userId, entry.Type, permission, entry.Id);
        }

        public Task RevokePermission(int userId, IEntry entry, Guid permission)
        {
            return RevokePermission(SubjectTypeEnum.User,userId, entry.Type, permission, entry.Id);
        }

        /// <summary>
        /// Checks the object itself first. Only on a miss, and only when the object inherits
        /// catalog permissions, is the catalog chain checked with the same permission store.
        /// </summary>
        public async Task<bool> HasPermission(int userId, IObject obj, Guid permission)
        {
            var userPermissionStore = await GetUserPermissionStore(userId);
            var result = await userPermissionStore.CheckActualPermissions(obj.Type, obj.Id, permission);
            if (!result && obj.InheritCatalogPermissions)
            {
                result = await HasPermission(obj.Catalog, permission, userPermissionStore);
            }
            return result;
        }
        /// <summary>
        /// Checks only the catalog and the ancestors it inherits from.
        /// </summary>
        public async Task<bool> HasPermission(int userId, ICatalog catalog, Guid permission)
        {
            var userPermissionStore = await GetUserPermissionStore(userId);
            return await HasPermission(catalog, permission, userPermissionStore);
        }

        /// <summary>
        /// Cache-aside read. A non-null cached value is returned as it is; otherwise the store
        /// result is cached under the same type and id before it is returned.
        /// </summary>
        public async Task<IEnumerable<UserPermissionInfo>> GetDirectPermissions(IEntry entry)
        {
            var result = _cacheBackend.GetDirectPermissionsOnObject(entry.Type, entry.Id);
            if (result != null)
            {
                return result;
            }
            result =  await _store.GetDirectPermissionsOnObject(entry.Type, entry.Id);
            _cacheBackend.SetDirectPermissionsOnObject(entry.Type, entry.Id, result);
            return result;
        }

        /// <summary>
        /// Collects the direct permissions of the object's catalog and of each ancestor reached
        /// through InheritParentPermissions, then merges them per user. An object that does not
        /// inherit catalog permissions gets an empty list.
        /// </summary>
        public async Task<IEnumerable<UserPermissionInfo>> GetInDirectPermissions(IObject obj)
        {
            var result = new List<UserPermissionInfo>();
            if (obj.InheritCatalogPermissions)
            {
                result.AddRange(await GetDirectPermissions(obj.Catalog));
                var c = obj.Catalog.InheritParentPermissions ? obj.Catalog.Parent : null;
                while (c != null)
                {
                    result.AddRange(await GetDirectPermissions(c));
                    c = c.InheritParentPermissions ? c.Parent : null;
                }

                // Merged so that a user reached through several levels appears only once.
                GroupByUserAndRemoveDuplications(result);
            }
            return result;
        }

        /// <summary>
        /// Unlike the object overload, this excludes the catalog's own direct permissions.
        /// Collection starts at its parent, and only when the catalog inherits from it.
        /// </summary>
        public async Task<IEnumerable<UserPermissionInfo>> GetInDirectPermissions(ICatalog catalog)
        {
            var result = new List<UserPermissionInfo>();
            var c = catalog.InheritParentPermissions ? catalog.Parent : null;
            while (c != null)
            {
                result.AddRange(await GetDirectPermissions(c));
                c = c.InheritParentPermissions ? c.Parent : null;
            }
            GroupByUserAndRemoveDuplications(result);
            return result;
        }

        /// <summary>
        /// Walks upward while the check is false: first the catalog, then each parent for as long
        /// as the current level has InheritParentPermissions. Example: A inherits from B, and B
        /// does not inherit from C. A miss on A checks B and stops there without reaching C.
        /// </summary>
        private static async Task<bool> HasPermission(ICatalog catalog, Guid permission,
            IPermissionStore userPermissionStore)
        {
            bool result;
            result = await userPermissionStore.CheckActualPermissions(catalog.Type, catalog.Id, permission);
            if (!result)
            {
                catalog = catalog.InheritParentPermissions ? catalog.Parent : null;
                while (!result && catalog != null)
                {
                    result = await userPermissionStore.CheckActualPermissions(catalog.Type, catalog.Id, permission);
                    catalog = catalog.InheritParentPermissions ? catalog.Parent : null;
                }
            }

            return result;
        }
        
        /// <summary>
        /// Rewrites the list in place with one entry per user. Each entry's Permissions is the
        /// union of that user's lists, in first-seen order. Example: [u1: a,b], [u2: a], [u1: b,c]
        /// becomes [u1: a,b,c], [u2: a].
        /// </summary>
        private static void GroupByUserAndRemoveDuplications(List<UserPermissionInfo> result)
        {
            // exclude duplicates
            var ins = result.GroupBy(x => x.UserId).ToList();
            // The groups were materialised with ToList above. GroupBy is deferred, so clearing
            // before that would leave nothing to group.
            result.Clear();
            foreach (var u in ins)
            {
                var p = new UserPermissionInfo() {UserId = u.Key};
                var perms = new List<Guid>();
                foreach (var up in u)
                {
                    foreach (var i in up.Permissions)
                    {
                        if (!perms.Contains(i))
                        {
                            perms.Add(i);
                        }
                    }
                }
                p.Permissions = perms;
                result.Add(p);
            }
        }
    }
}
