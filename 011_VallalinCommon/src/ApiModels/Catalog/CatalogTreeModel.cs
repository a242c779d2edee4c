using System.Collections.Generic;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Obac;

namespace Vallalin.Common.ApiModels.Catalog
{
    public class CatalogTreeModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? ParentId { get; set; }
        public Permission Permission { get; set; }
        public List<HostGuiModel> Hosts { get; set; }
        /// <summary>
        /// Same type as the node, so catalogs nest to any depth. It is null unless set.
        /// </summary>
        public List<CatalogTreeModel> Catalogs { get; set; }
    }
}
