using Vallalin.Common.Obac;

namespace Vallalin.Common.ApiModels.Catalog
{
    public class CatalogModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a catalog can exist without a parent catalog.
        /// </summary>
        public int? ParentId { get; set; }
        public Permission Permission { get; set; }
    }
}
