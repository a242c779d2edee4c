/*
 * Reads, saves and deletes stored host settings task entities. Each method opens its own short
 * session, so no entity stays attached between calls, and each write commits its own transaction.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.HostSettingsTask;

public class HostSettingsTaskRepository
{
    private readonly DbContext _context;

    public HostSettingsTaskRepository(DbContext context)
    {
        _context = context;
    }

    public async Task<HostSettingsTaskEntity> Get(int hostId)
    {
        using (var session = _context.OpenSession())
        {
            // Matches the entity Id against the value passed as hostId and returns null when no
            // row has it.
            var result = await session.Query<HostSettingsTaskEntity>().FirstOrDefaultAsync(x => x.Id == hostId).ConfigureAwait(false);

            return result;
        }
    }

    public async Task Save(HostSettingsTaskEntity task)
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // SaveAsync inserts the task as a new row in this session; it is not merged with
                // an existing row.
                await session.SaveAsync(task).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task Delete(int hostId)
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // SingleOrDefaultAsync throws if more than one row matches and gives null if none
                // does.
                var task = await session.Query<HostSettingsTaskEntity>().SingleOrDefaultAsync(x => x.Id == hostId).ConfigureAwait(false);

                // With no match nothing is deleted and the transaction is disposed without a
                // commit.
                if (task != null)
                {
                    await session.DeleteAsync(task).ConfigureAwait(false);
                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
