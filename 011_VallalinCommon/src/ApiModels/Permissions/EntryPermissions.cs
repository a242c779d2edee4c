/*
 * Lists direct and indirect user permissions for an entry, plus an inherit flag; both lists are
 * public fields, not properties.
 */
using System.Collections.Generic;
using Vallalin.Common.ApiModels.User;

namespace Vallalin.Common.ApiModels.Permissions
{
    public class EntryPermissions
    {
        public bool InheritPermissions { get; set; }

        public IEnumerable<VallalinUserPermissionInfo> DirectPermissions;

        public IEnumerable<VallalinUserPermissionInfo> InDirectPermissions;
    }
}
