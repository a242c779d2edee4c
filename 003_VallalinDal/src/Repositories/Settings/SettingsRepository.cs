/*
 * Stores and reads settings entities looked up by key through NHibernate, opening a fresh session
 * from the context in every method. Lookups run without a transaction, while each write or delete
 * runs in a transaction committed only after all of its work. Every method passes its cancellation
 * token down to the NHibernate calls.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

// ReSharper disable MethodHasAsyncOverload

#pragma warning disable CS1591

namespace Vallalin.Dal.Repositories.Settings
{
    public class SettingsRepository
    {
        private DbContext _context;

        public SettingsRepository(DbContext context) => _context = context;


        /// <summary>
        /// Returns null when no setting has the key; throws if the key matches more than one row.
        /// </summary>
        public async Task<SettingsEntity> Get(string key, CancellationToken cancellationToken = default)
        {
            using (var session = _context.OpenSession())
            {
                var result = await session.Query<SettingsEntity>().SingleOrDefaultAsync(x => x.Key == key, cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<IList<SettingsEntity>> GetAll(CancellationToken cancellationToken = default)
        {
            using (var session = _context.OpenSession())
            {
                var result = await session.Query<SettingsEntity>().ToListAsync(cancellationToken).ConfigureAwait(false);
                return result;
            }
        }

        /// <summary>
        /// Inserts or updates the single setting and commits at once.
        /// </summary>
        public async Task Save(SettingsEntity settings, CancellationToken cancellationToken = default)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    await session.SaveOrUpdateAsync(settings, cancellationToken).ConfigureAwait(false);
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Each item goes through Save, which persists it as a new instance, whereas the
        /// single-item overload uses SaveOrUpdate; all items commit together.
        /// </summary>
        public async Task Save(IEnumerable<SettingsEntity> settings, CancellationToken cancellationToken = default)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    foreach (var setting in settings)
                    {
                        await session.SaveAsync(setting, cancellationToken).ConfigureAwait(false);
                    }

                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Loads every setting and deletes each entity in one transaction, so cancelling or failing
        /// before the commit leaves the table unchanged.
        /// </summary>
        public async Task DeleteAll(CancellationToken cancellationToken = default)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    var settings = await session.Query<SettingsEntity>().ToListAsync(cancellationToken)
                        .ConfigureAwait(false);
                    foreach (var setting in settings)
                    {
                        await session.DeleteAsync(setting, cancellationToken).ConfigureAwait(false);
                    }

                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
