/*
 * Stores and loads WarrantyEntity rows through NHibernate. Each method opens its own session from
 * DbContext and disposes it before returning, so no entity stays tracked between calls. The write
 * methods do all their work inside one transaction and commit only at the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.Warranty;

internal class WarrantyRepository : IWarrantyRepository
{
    private readonly DbContext _context;

    public WarrantyRepository(DbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// If SaveOrUpdateAsync throws, the transaction is disposed without a commit, so nothing is
    /// written.
    /// </summary>
    public async Task SaveAsync(WarrantyEntity entity)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        await session.SaveOrUpdateAsync(entity).ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The whole list is saved in one transaction, so either every entity is stored or none is. An
    /// empty list commits a transaction with no changes.
    /// </summary>
    public async Task SaveAsync(List<WarrantyEntity> entities)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        foreach (var entity in entities)
        {
            await session.SaveOrUpdateAsync(entity).ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no row has this Id. SingleOrDefaultAsync throws if more than one row
    /// matches.
    /// </summary>
    public async Task<WarrantyEntity> FindOne(int warrantyId)
    {
        using var session = _context.OpenSession();
        var result = await session.Query<WarrantyEntity>()
            .SingleOrDefaultAsync(x => x.Id == warrantyId);
        return result;
    }

    /// <summary>
    /// Loads every warranty into memory and deletes them one by one in a single transaction, so a
    /// failure part way leaves all rows in place.
    /// </summary>
    public async Task DeleteAll()
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        var warranties = await session.Query<WarrantyEntity>().ToListAsync().ConfigureAwait(false);
        foreach (var license in warranties)
        {
            await session.DeleteAsync(license).ConfigureAwait(false);
        }
            
        await transaction.CommitAsync().ConfigureAwait(false);
    }
}
