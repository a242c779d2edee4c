using System;

namespace Selrelio.OBAC.Core.Config
{
    public class PermissionInfo
    {
        /// <summary>
        /// A Guid chosen by the caller, since EnsurePermission takes it as an argument.
        /// </summary>
        public Guid Id { get; set; }
        public string Description { get; set; }
    }
}
