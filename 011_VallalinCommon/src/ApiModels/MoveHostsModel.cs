/*
 * Asks for hosts to be moved to a catalog; the HashSet drops duplicate ids.
 */
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels
{
    public class MoveHostsModel
    {
        public HashSet<int> HostIds { get; set; }

        public int CatalogId { get; set; }
    }
}
