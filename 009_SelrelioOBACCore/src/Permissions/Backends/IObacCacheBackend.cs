using System;
using System.Collections.Generic;
using Selrelio.OBAC.Core.Config;

namespace Selrelio.OBAC.Core.Permissions.Backends
{
    /// <summary>
    /// Cache of users and of the direct grants on objects; every getter returns null on a miss.
    /// </summary>
    public interface IObacCacheBackend
    {
        SubjectInfo GetUserById(int userId);
        SubjectInfo GetUserByExternalIntId(int extId);
        SubjectInfo GetUserByExternalStringId(string extId);
        void SetUserId(SubjectInfo user);
        /// <summary>
        /// Drops the user and, when both are given, the direct grants cached for the object.
        /// </summary>
        void Invalidate(int userId, Guid? objectTypeId, int? objectId);
        IEnumerable<UserPermissionInfo> GetDirectPermissionsOnObject(Guid objectTypeId, int objectId);
        void SetDirectPermissionsOnObject(Guid objectTypeId, int objectId, IEnumerable<UserPermissionInfo> permissions);
    }
}
