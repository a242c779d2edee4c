/*
 * Links one user id and one entry id with a Permission value.
 */
using Vallalin.Common.Obac;

namespace Vallalin.Common.ApiModels.Permissions
{
    public class PermissionModel
    {
        public int UserId { get; set; }
        public int EntryId { get; set; }
        public Permission Permission { get; set; }
    }
}
