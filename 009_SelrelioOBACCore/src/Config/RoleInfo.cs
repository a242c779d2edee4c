using System;
using System.Collections.Generic;

namespace Selrelio.OBAC.Core.Config
{
    public class RoleInfo
    {
        public Guid Id { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// UpdateRole receives the whole list, not the changes to it.
        /// </summary>
        public IEnumerable<Guid> PermissionIds { get; set; }
    }
}
