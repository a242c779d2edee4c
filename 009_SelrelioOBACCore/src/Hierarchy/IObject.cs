namespace Selrelio.OBAC.Core.Hierarchy
{
    /// <summary>
    /// An object in a catalog; when InheritCatalogPermissions is set, grants on its catalog
    /// chain count for it too.
    /// </summary>
    public interface IObject : IEntry
    {
        ICatalog Catalog { get; }
        bool InheritCatalogPermissions { get; }
    }
}
