/*
 * Reads and writes sensor range rows through NHibernate, opening a new session from the shared
 * context on every call so that no session outlives a method. Reads run without a transaction.
 * Every write, whether a single save, a batch save, a per-host delete or the raw SQL cleanup, runs
 * in one transaction committed at the end, so a failure part-way leaves none of that call's
 * changes applied.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

// ReSharper disable MethodHasAsyncOverload

#pragma warning disable CS1591

namespace Vallalin.Dal.Repositories.SensorRange
{
    public class SensorRangeRepository : ISensorRangeRepository
    {
        private readonly DbContext _context;

        public SensorRangeRepository(DbContext context) => _context = context;

        /// <summary>
        /// Returns null when no row has the id; SingleOrDefault throws if more than one row
        /// matches.
        /// </summary>
        public async Task<SensorRangeEntity> Get(int id)
        {
            using (var session = _context.OpenSession())
            {
                return await session.Query<SensorRangeEntity>().SingleOrDefaultAsync(x => x.Id == id);
            }
        }

        public async Task<IList<SensorRangeEntity>> GetAll()
        {
            using (var session = _context.OpenSession())
            {
                return await session.Query<SensorRangeEntity>().ToListAsync();
            }
        }

        /// <summary>
        /// Loads every range of the host and deletes each entity in the same transaction; a host
        /// with no ranges just commits an empty transaction.
        /// </summary>
        public async Task DeleteAllByHostId(int hostId)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    var entities = await session.Query<SensorRangeEntity>().Where(x => x.HostId == hostId)
                        .ToListAsync().ConfigureAwait(false);
                    foreach (var entity in entities)
                    {
                        // Entities are deleted one at a time through the session rather than by a
                        // bulk statement, so each removal goes through the session.
                        await session.DeleteAsync(entity).ConfigureAwait(false);
                    }

                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
        }

        public async Task<IList<SensorRangeEntity>> FindAllByHostId(int hostId)
        {
            using (var session = _context.OpenSession())
            {
                return await session.Query<SensorRangeEntity>().Where(x => x.HostId == hostId)
                    .ToListAsync();
            }
        }

        public async Task Save(SensorRangeEntity range)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    await session.SaveOrUpdateAsync(range);
                    await transaction.CommitAsync();
                }
            }
        }

        /// <summary>
        /// All ranges are saved or updated in one transaction, so the batch commits together; an
        /// empty sequence commits nothing.
        /// </summary>
        public async Task Save(IEnumerable<SensorRangeEntity> ranges)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    foreach (var range in ranges)
                    {
                        await session.SaveOrUpdateAsync(range);
                    }

                    await transaction.CommitAsync();
                }
            }
        }

        public async Task Cleanup()
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Removes every range whose host_id no longer matches a row in hosts, in a
                    // single statement rather than by loading the entities first.
                    var query = session.CreateSQLQuery("DELETE FROM sensors_range WHERE host_id NOT IN (SELECT id FROM hosts)");
                    await query.ExecuteUpdateAsync().ConfigureAwait(false);
                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
