/*
 * Creates, saves, lists and clears host_data rows, opening a session for each call.
 * GetLast10Unprocessed returns up to ten unprocessed rows, oldest upload first, and passes each
 * row and its host through UTC adjustment helpers before the session closes.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.HostData;

public class HostDataRepository
{
    private readonly DbContext _dbContext;

    public HostDataRepository(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<HostDataEntity> Create(HostDataEntity hostData)
    {
        using (var session = _dbContext.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            // Save assigns the sequence id and the commit writes the row, so the returned object
            // has its Id filled in.
            await session.SaveAsync(hostData).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        return hostData;
    }

    public async Task<HostDataEntity> Save(HostDataEntity hostData)
    {
        using (var session = _dbContext.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            // SaveOrUpdate chooses between insert and update based on whether Id is still unsaved.
            await session.SaveOrUpdateAsync(hostData).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        return hostData;
    }

    public async Task<IList<HostDataEntity>> GetLast10Unprocessed()
    {
        using (var session = _dbContext.OpenSession())
        {
            // Because of the ascending UploadDate order, these are the ten oldest unprocessed
            // uploads. For example, with 25 pending rows, the 10 earliest are returned.
            var res = await session.Query<HostDataEntity>().Where(x => !x.IsProcessed).OrderBy(x => x.UploadDate)
                .Take(10).ToListAsync().ConfigureAwait(false);
            // This runs inside the using block, while the lazily proxied Host can still be loaded
            // from the open session.
            res.ForEach(AdjustUtcTimeFormat);
            return res;
        }
    }

    public async Task DeleteAll()
    {
        using (var session = _dbContext.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            // Raw SQL removes every host_data row in one statement, without loading entities.
            var query = session.CreateSQLQuery("DELETE FROM host_data");
            await query.ExecuteUpdateAsync().ConfigureAwait(false);

            await transaction.CommitAsync().ConfigureAwait(false);
        }
    }

    private static void AdjustUtcTimeFormat(HostDataEntity entity)
    {
        entity.UploadDate = entity.UploadDate.GetUtcTime();
        // The host is passed to HostRepository's helper so that it gets the same adjustment.
        Host.HostRepository.AdjustUtcTimeFormat(entity.Host);
    }
}
