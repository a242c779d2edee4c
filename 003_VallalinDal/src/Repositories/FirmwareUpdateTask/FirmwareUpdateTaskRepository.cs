/*
 * Stores and reads firmware update tasks, each tied to a host. Every method opens and disposes its
 * own session, and writes run inside a transaction. GetAllByStatus filters by status, while
 * GetByHostId and PutByHostId work on the single task kept per host. PutByHostId replaces a host's
 * task, and Save inserts or updates a batch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.FirmwareUpdateTask
{
    public class FirmwareUpdateTaskRepository
    {
        private readonly DbContext _context;

        public FirmwareUpdateTaskRepository(DbContext context)
        {
            _context = context;
        }


        public async Task<IList<Dal.DB.Entities.FirmwareUpdateTaskEntity>> GetAllByStatus(FirmwareUpdateStatus status)
        {
            using (var session = _context.OpenSession())
            {
                // The "G" format turns the enum into its member name, so rows only match if they
                // store the status as that same name text.
                var result = await session.Query<FirmwareUpdateTaskEntity>().Where(x => x.Status == status.ToString("G")).ToListAsync().ConfigureAwait(false);

                return result;
            }
        }

        public async Task<FirmwareUpdateTaskEntity?> GetByHostId(int hostId)
        {
            using (var session = _context.OpenSession())
            {
                var result = await session.Query<FirmwareUpdateTaskEntity>().FirstOrDefaultAsync(x => x.HostId == hostId).ConfigureAwait(false);
                // Only a found task has its timestamp converted, which keeps the null result for
                // an unknown host unchanged.
                if (result != null)
                {
                    AdjustUtcTimeFormat(result);
                }

                return result;
            }
        }

        public async Task PutByHostId(FirmwareUpdateTaskEntity entity)
        {
            using (var session = _context.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                // Any existing task for the host is removed before the new one is saved, which
                // keeps one task per host as far as this method is concerned.
                var prev = await session.Query<FirmwareUpdateTaskEntity>().FirstOrDefaultAsync(x => x.HostId == entity.HostId).ConfigureAwait(false);
                if (prev != null)
                {
                    await session.DeleteAsync(prev).ConfigureAwait(false);
                }
                
                await session.SaveAsync(entity).ConfigureAwait(false);
                // The delete and the save commit together, so if either fails the host's previous
                // task is not lost on its own.
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }

        public async Task Save(IEnumerable<FirmwareUpdateTaskEntity> entities)
        {
            using (var session = _context.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                foreach (var entity in entities)
                {
                    // SaveOrUpdate decides per entity whether to insert or update, so one batch
                    // may mix new and existing tasks; one commit covers them all.
                    await session.SaveOrUpdateAsync(entity).ConfigureAwait(false);
                }

                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Required for good Json serialization.
        /// </summary>
        private void AdjustUtcTimeFormat(FirmwareUpdateTaskEntity entity)
        {
            // The conversion is applied to the entity object that goes back to the caller.
            entity.CreateDateUtc = entity.CreateDateUtc.ToUniversalTime();
        }
    }
}
