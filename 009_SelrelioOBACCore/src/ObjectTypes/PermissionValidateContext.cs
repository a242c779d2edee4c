using System.Collections.Generic;

namespace Selrelio.OBAC.Core.ObjectTypes
{
    /// <summary>
    /// Values a context permission checker may look at (the validation context handed to
    /// GetUserPermissionStore).
    /// </summary>
    public class PermissionValidateContext
    {
        public Dictionary<string, object> Values = new Dictionary<string, object>();
    }
}
