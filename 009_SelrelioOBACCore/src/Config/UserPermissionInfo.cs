using System;
using System.Collections.Generic;

namespace Selrelio.OBAC.Core.Config
{
    /// <summary>
    /// The permissions one user holds on one object.
    /// </summary>
    public class UserPermissionInfo
    {
        public int UserId { get; set; }
        public IEnumerable<Guid> Permissions { get; set; }
    }
}
