using Vallalin.Common.Types;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.Catalog;

/// <summary>
/// Catalogs form one tree under the root catalog. A catalog is returned with the whole tree loaded
/// (parents, children and hosts), so it can be walked after the session is closed.
/// </summary>
public class CatalogRepository : ICatalogRepository
{
    private readonly DbContext _context;

    public CatalogRepository(DbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public async Task<CatalogEntity> Get(int id)
    {
        using var session = _context.OpenSession();
        // All catalogs are read in one session, so every Parent refers to a loaded catalog.
        var catalogs = await session.Query<CatalogEntity>().ToListAsync();
        foreach (var catalog in catalogs)
        {
            NHibernateUtil.Initialize(catalog.Children);
            NHibernateUtil.Initialize(catalog.Objects);
        }

        return catalogs.SingleOrDefault(x => x.Id == id);
    }

    public async Task<CatalogEntity> Create(CatalogEntity catalog)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        await session.SaveAsync(catalog);
        await transaction.CommitAsync();
        return catalog;
    }

    public async Task<CatalogEntity> Update(CatalogEntity catalog)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        await session.UpdateAsync(catalog);
        await transaction.CommitAsync();
        return catalog;
    }

    /// <summary>
    /// Returns the deleted catalog, or null for an unknown id.
    /// </summary>
    public async Task<CatalogEntity> Delete(int catalogId)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        var catalog = await session.Query<CatalogEntity>().SingleOrDefaultAsync(x => x.Id == catalogId);
        if (catalog != null)
        {
            await session.DeleteAsync(catalog);
            await transaction.CommitAsync();
        }

        return catalog;
    }

    public async Task DeleteAllExceptRootCatalog()
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        // One statement, so the parent links between the deleted catalogs are checked at its end.
        await session.CreateSQLQuery("DELETE FROM catalogs WHERE id <> :rootId")
            .SetParameter("rootId", RootCatalog.Id)
            .ExecuteUpdateAsync();
        await transaction.CommitAsync();
    }

    public async Task Save(IEnumerable<CatalogEntity> catalogs)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        foreach (var catalog in catalogs)
        {
            await session.SaveOrUpdateAsync(catalog);
        }

        await transaction.CommitAsync();
    }
}
