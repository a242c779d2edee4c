/*
 * Reads and writes host_additional_attribute rows. Each method opens and disposes its own session,
 * so the entities it returns are detached. Write methods run inside a transaction that is
 * committed only on the path shown. Update and Delete first load the row by id and act only when
 * it exists.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.HostAdditionalAttribute;

public class HostAdditionalAttributeRepository
{
    private readonly DbContext _context;

    public HostAdditionalAttributeRepository(DbContext context)
    {
        _context = context;
    }

    public async Task<IList<HostAdditionalAttributeEntity>> Get(string name)
    {
        using var session = _context.OpenSession();

        // The stored name is lowercased and trimmed before comparison, but the argument is
        // compared as given. For example, a stored " Rack " matches only when name is "rack".
        var result = await
            session.Query<HostAdditionalAttributeEntity>().Where(x => x.Name.ToLowerInvariant().Trim() == name)
                .ToListAsync().ConfigureAwait(false);

        return result;
    }

    public async Task<IList<HostAdditionalAttributeEntity>> Get(ISet<int> hostIds)
    {
        using var session = _context.OpenSession();

        // Contains is translated into an SQL IN over the set, so all listed hosts are fetched in
        // one query.
        var result = await
            session.Query<HostAdditionalAttributeEntity>().Where(x => hostIds.Contains(x.HostId)).ToListAsync()
                .ConfigureAwait(false);
        return result;
    }

    public async Task<IList<HostAdditionalAttributeEntity>> Get(int hostId)
    {
        using var session = _context.OpenSession();

        var result = await
            session.Query<HostAdditionalAttributeEntity>().Where(x => x.HostId == hostId).ToListAsync()
                .ConfigureAwait(false);
        return result;
    }

    public async Task<HostAdditionalAttributeEntity> Create(HostAdditionalAttributeEntity hostAdditionalAttributeEntity)
    {
        using (var session = _context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            // The sequence generator assigns Id during Save, so the returned instance carries its
            // new id.
            await session.SaveAsync(hostAdditionalAttributeEntity);
            await transaction.CommitAsync();
        }

        return hostAdditionalAttributeEntity;
    }

    public async Task Save(IEnumerable<HostAdditionalAttributeEntity> attributesToBeSaved)
    {
        using (var session = _context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            // SaveOrUpdate inserts attributes whose Id is unsaved and updates the others. All of
            // them share one transaction, so a failure before commit leaves none of them written.
            foreach (var attribute in attributesToBeSaved)
                await session.SaveOrUpdateAsync(attribute).ConfigureAwait(false);

            await transaction.CommitAsync().ConfigureAwait(false);
        }
    }

    public async Task<HostAdditionalAttributeEntity> Update(HostAdditionalAttributeEntity hostAdditionalAttributeEntity)
    {
        using (var session = _context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            var target = await session.Query<HostAdditionalAttributeEntity>()
                .SingleOrDefaultAsync(x => x.Id == hostAdditionalAttributeEntity.Id).ConfigureAwait(false);

            // When no row has this Id, nothing is merged, the transaction is never committed, and
            // the argument is returned unchanged.
            if (target != null)
            {
                // Merge copies the detached argument's state onto the instance loaded above. The
                // method returns the argument, not the merged instance.
                await session.MergeAsync(hostAdditionalAttributeEntity).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }

            return hostAdditionalAttributeEntity;
        }
    }

    public async Task<HostAdditionalAttributeEntity> Delete(long id)
    {
        using (var session = _context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            var entity = await session.Query<HostAdditionalAttributeEntity>().SingleOrDefaultAsync(x => x.Id == id)
                .ConfigureAwait(false);
            // A missing id returns null without deleting anything. Otherwise the deleted entity is
            // returned, detached.
            if (entity != null)
            {
                await session.DeleteAsync(entity);
                await transaction.CommitAsync();
            }

            return entity;
        }
    }
}
