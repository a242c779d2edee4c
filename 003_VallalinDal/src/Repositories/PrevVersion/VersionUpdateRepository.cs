/*
 * Keeps the single version-update record: reads it, marks an update as in progress, replaces its
 * fields and removes it. Each query uses SingleOrDefault, so the table is expected to hold at most
 * one row; with two or more rows, those calls throw. Every method opens its own session, and
 * writes commit within a transaction.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.PrevVersion
{
    public class VersionUpdateRepository
    {
        private readonly DbContext _dbContext;

        public VersionUpdateRepository(DbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Returns null when no update record exists.
        /// </summary>
        public async Task<VersionUpdateEntity> Get()
        {
            using var session = _dbContext.OpenSession();
            var prevVersion = await session
                .Query<VersionUpdateEntity>()
                .SingleOrDefaultAsync().ConfigureAwait(false);
            return prevVersion;
        }

        public async Task<VersionUpdateEntity> Save()
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();
            // Creates the record when it is absent, sets InProgress to true and saves it, all in
            // one transaction. Returns the saved instance.
            var prevVersion = await session
                .Query<VersionUpdateEntity>()
                .SingleOrDefaultAsync().ConfigureAwait(false) ?? new VersionUpdateEntity();
            prevVersion.InProgress = true;
            await session.SaveOrUpdateAsync(prevVersion).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
            return prevVersion;
        }

        public async Task Delete()
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();

            var prevVersion = await session
                .Query<VersionUpdateEntity>()
                .SingleOrDefaultAsync().ConfigureAwait(false);

            // The commit happens only when a row was found. Otherwise the transaction is disposed
            // without writing anything.
            if (prevVersion != null)
            {
                await session.DeleteAsync(prevVersion).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Saves the caller's entity as given, inserting or updating it.
        /// </summary>
        public async Task Update(VersionUpdateEntity versionUpdateEntity)
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();
            await session.SaveOrUpdateAsync(versionUpdateEntity).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }
    }
}
