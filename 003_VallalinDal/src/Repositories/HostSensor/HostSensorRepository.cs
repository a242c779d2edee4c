/*
 * Persists host sensor entities and reads them back per host. Each method opens and disposes its
 * own session from the DbContext, so no state is kept between calls and entities come back
 * detached. Writes run inside a transaction that is committed only after every save succeeds.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.HostSensor
{

    public class HostSensorRepository
    {
        private readonly DbContext _dbContext;

        public HostSensorRepository(DbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Inserts or updates one sensor and returns the same instance it was given.
        /// </summary>
        public async Task<HostSensorEntity> SaveOrUpdate(HostSensorEntity sensor)
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();

            await session.SaveOrUpdateAsync(sensor).ConfigureAwait(false);

            await transaction.CommitAsync().ConfigureAwait(false);
            return sensor;
        }

        /// <summary>
        /// All sensors share one transaction. If any save throws, the commit is skipped and
        /// disposing the transaction rolls the whole batch back. An empty list commits an empty
        /// transaction.
        /// </summary>
        public async Task<IList<HostSensorEntity>> SaveOrUpdate(IList<HostSensorEntity> sensors)
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();

            foreach (var sensor in sensors)
            {
                await session.SaveOrUpdateAsync(sensor).ConfigureAwait(false);
            }

            await transaction.CommitAsync().ConfigureAwait(false);
            return sensors;
        }

        /// <summary>
        /// Returns every sensor whose HostId equals hostId, or an empty list when none match.
        /// </summary>
        public async Task<IList<HostSensorEntity>> GetAllByHostId(int hostId)
        {
            using var session = _dbContext.OpenSession();
            var res = await session
                .Query<HostSensorEntity>()
                .Where(x => x.HostId == hostId)
                .ToListAsync().ConfigureAwait(false);
            return res;
        }
    }
}
