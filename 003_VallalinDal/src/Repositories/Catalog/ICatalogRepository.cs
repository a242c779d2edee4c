/*
 * Catalog persistence: get by id, create, update and delete each returning a CatalogEntity, bulk
 * save, and clear all catalogs except the root one.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.Catalog;

public interface ICatalogRepository
{
    Task<CatalogEntity> Get(int id);

    Task<CatalogEntity> Create(CatalogEntity catalog);

    Task<CatalogEntity> Update(CatalogEntity catalog);

    Task<CatalogEntity> Delete(int catalogId);

    Task DeleteAllExceptRootCatalog();

    Task Save(IEnumerable<CatalogEntity> catalogs);
}
