/*
 * Stores license rows keyed by string Id through NHibernate sessions, and each method opens and
 * disposes its own session. Save works as an upsert. Delete returns the removed entity, or null
 * when no row has that Id. DeleteAll removes every row in a single transaction.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.License
{
    internal class LicenseRepository : ILicenseRepository
    {
        private readonly DbContext _dbContext;

        public LicenseRepository(DbContext dbContext) {
            _dbContext = dbContext;
        }

        public async Task<IList<LicenseEntity>> GetAll() {
            using var session = _dbContext.OpenSession();
            // The asynchronous ToListAsync loads the rows before the session is disposed.
            var result = await session.Query<LicenseEntity>().ToListAsync().ConfigureAwait(false);
            return result;
        }

        public async Task Save(string id, string value) {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();
            // If no row has this Id, a new entity is created, so the same call either inserts or
            // updates. Example: Save("a", "x") on an empty table inserts the row a = x, and a
            // second call, Save("a", "y"), updates that row.
            var license = await session.Query<LicenseEntity>()
                .FirstOrDefaultAsync(x => x.Id == id).ConfigureAwait(false) ?? new LicenseEntity();
            license.Id = id;
            license.Value = value;
            await session.SaveOrUpdateAsync(license).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        public async Task DeleteAll() {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();
            // Each entity is loaded and then deleted one at a time, so the session can track every
            // deletion before the single commit.
            var licenses = await session.Query<LicenseEntity>().ToListAsync().ConfigureAwait(false);
            foreach (var license in licenses) {
                await session.DeleteAsync(license).ConfigureAwait(false);
            }
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        public async Task<LicenseEntity> Delete(string id) {
            LicenseEntity license;
            using (var session = _dbContext.OpenSession()) {
                using (var transaction = session.BeginTransaction()) {
                    license = await session.Query<LicenseEntity>().
                        FirstOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
                    if (license != null) {
                        await session.DeleteAsync(license).ConfigureAwait(false);
                    }

                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }

            // The deleted entity is returned even though its session is closed. The result is null
            // when the Id was not found.
            return license;
        }
    }
}
