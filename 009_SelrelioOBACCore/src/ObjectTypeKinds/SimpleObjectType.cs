using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selrelio.OBAC.Core.Config;

namespace Selrelio.OBAC.Core.ObjectTypeKinds
{
    /// <summary>
    /// Flat object types: every object type registered in the store belongs to this kind.
    /// </summary>
    public class SimpleObjectType : IObjectTypeKind
    {
        private readonly IObacConfigurationStore _store;

        public SimpleObjectType(IObacConfigurationStore store)
        {
            _store = store;
        }

        public async Task<bool> IsMineType(Guid objectTypeId)
        {
            // Any object type in the store counts as this kind's, so this is true for every
            // registered type.
            return await _store.GetObjectTypeById(objectTypeId) != null;
        }

        public Task AddUserPermissionsToAnObject(int subjectId, Guid[] permissionIds, Guid objectTypeId, int? objectId, bool replace)
        {
            // Passes straight to the store; the store applies replace, dropping the user's other
            // grants on that object in the same transaction.
            return _store.AddUserPermissions(subjectId, permissionIds, objectTypeId, objectId, replace);
        }

        public Task DeleteUserPermission(int subjectId, Guid permissionId, Guid objectTypeId, int objectId)
        {
            // The int becomes a non-null int?, so this path never removes a type-wide grant.
            return _store.DeleteUserPermission(subjectId, permissionId, objectTypeId, objectId);
        }

        public Task<IEnumerable<ObjectTypeInfo>> GetAllSimpleObjectTypes()
        {
            return _store.GetAllObjectTypes();
        }

        public Task<ObjectTypeInfo> GetSimpleObjectTypeById(Guid objectTypeId)
        {
            return _store.GetObjectTypeById(objectTypeId);
        }

        /// <summary>
        /// Same rule as EnsurePermission: without force an existing type must keep its description.
        /// </summary>
        public async Task EnsureSimpleObjectType(Guid objectTypeId, string description, bool force)
        {
            var ot = await _store.GetObjectTypeById(objectTypeId);
            // A missing type is added. With force the description is always rewritten, even when
            // equal. Without force an equal description changes nothing.
            if (ot == null)
                await _store.AddObjectType(objectTypeId, description);
            else if (force)
                await _store.UpdateObjectType(objectTypeId, description);
            else if (ot.Description != description)
                throw new ObacException($"EnsureSimpleObjectType {objectTypeId}: name differs current {description} was {ot.Description}");
        }

        public Task DeleteSimpleObjectType(Guid objectTypeId, bool force)
        {
            return _store.DeleteObjectType(objectTypeId);
        }
    }
}
