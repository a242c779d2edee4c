using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Selrelio.OBAC.Core.Config;

namespace Selrelio.OBAC.Core.Permissions.Backends.InMemory
{
    /// <summary>
    /// Process-local and without expiry: an entry stays until it is replaced or Invalidate removes
    /// it.
    /// </summary>
    public class InMemoryObacCacheBackend : IObacCacheBackend
    {
        private readonly ConcurrentDictionary<int, SubjectInfo> _users = new ConcurrentDictionary<int, SubjectInfo>();

        private readonly ConcurrentDictionary<(Guid, int), IEnumerable<UserPermissionInfo>> _directPermissions =
            new ConcurrentDictionary<(Guid, int), IEnumerable<UserPermissionInfo>>();

        public SubjectInfo GetUserById(int userId)
        {
            return _users.TryGetValue(userId, out var user) ? user : null;
        }

        public SubjectInfo GetUserByExternalIntId(int extId)
        {
            // Scans a snapshot of all cached users. If two share an external id, which one is
            // returned is not fixed.
            return _users.Values.FirstOrDefault(u => u.ExternalIntId == extId);
        }

        public SubjectInfo GetUserByExternalStringId(string extId)
        {
            // String == is ordinal and case-sensitive. A null extId matches a user whose
            // ExternalStringId is null.
            return _users.Values.FirstOrDefault(u => u.ExternalStringId == extId);
        }

        public void SetUserId(SubjectInfo user)
        {
            // Keyed by SubjectId alone, so a second user with the same id replaces the first.
            _users[user.SubjectId] = user;
        }

        public void Invalidate(int userId, Guid? objectTypeId, int? objectId)
        {
            _users.TryRemove(userId, out _);
            if (objectTypeId != null && objectId != null)
                _directPermissions.TryRemove((objectTypeId.Value, objectId.Value), out _);
        }

        public IEnumerable<UserPermissionInfo> GetDirectPermissionsOnObject(Guid objectTypeId, int objectId)
        {
            return _directPermissions.TryGetValue((objectTypeId, objectId), out var result) ? result : null;
        }

        public void SetDirectPermissionsOnObject(Guid objectTypeId, int objectId, IEnumerable<UserPermissionInfo> permissions)
        {
            // The sequence is kept as passed. Storing null makes the next read look like a miss.
            _directPermissions[(objectTypeId, objectId)] = permissions;
        }
    }
}
