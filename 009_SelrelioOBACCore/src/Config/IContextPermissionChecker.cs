using System;
using Selrelio.OBAC.Core.ObjectTypes;

namespace Selrelio.OBAC.Core.Config
{
    public interface IContextPermissionChecker
    {
        /// <summary>
        /// Returns the ids of the permissions allowed on obj in this validation context.
        /// </summary>
        Guid[] GetAllowedPermissions(object obj, PermissionValidateContext ctx);
    }
}
