using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selrelio.OBAC.Core.Config;
using Selrelio.OBAC.Core.Config.Impl;
using Selrelio.OBAC.Core.Permissions.Backends;

namespace Selrelio.OBAC.Core.Permissions
{
    /// <summary>
    /// Answers from the store on every call (not from the cache), so grants written by another
    /// process count at once.
    /// </summary>
    public class UserPermissionStore : IPermissionStore
    {
        private readonly int _userId;
        private readonly IObacConfigurationStore _store;

        public UserPermissionStore(IObacCacheBackend cacheBackend, int userId,
            ConcurrentDictionary<Type, ObjectInfo> runtimeObjectConfiguration, IObacConfigurationStore store,
            Dictionary<string, object> defaultValidationContext)
        {
            _userId = userId;
            _store = store;
        }

        /// <summary>
        /// True when the user holds the permission on this object or type-wide on its type.
        /// </summary>
        public async Task<bool> CheckActualPermissions(Guid objectTypeId, int objectId, Guid permissionId)
        {
            return await _store.GetUserPermission(_userId, permissionId, objectTypeId, objectId) != null
                   || await _store.GetUserPermission(_userId, permissionId, objectTypeId, null) != null;
        }
    }
}
