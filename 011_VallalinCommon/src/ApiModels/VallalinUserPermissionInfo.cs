/*
 * Pairs a user id and username with one Permission value.
 */
using Vallalin.Common.Obac;

namespace Vallalin.Common.ApiModels
{
    public class VallalinUserPermissionInfo 
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public Permission Permission { get; set; }
    }
}
