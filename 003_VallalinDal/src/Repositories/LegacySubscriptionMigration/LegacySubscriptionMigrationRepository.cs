/*
 * Uses a marker table to gate the legacy subscription migration. ShouldMigrate is true while no
 * marker row exists. MaskAsMigrated commits one new marker row, so a caller should invoke it after
 * the migration work succeeds so that the work does not run again.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System.Linq;

namespace Vallalin.Dal.Repositories.LegacySubscriptionMigration
{
    public class LegacySubscriptionMigrationRepository
    {
        private readonly DbContext _context;

        public LegacySubscriptionMigrationRepository(DbContext context)
        {
            _context = context;
        }

        public bool ShouldMigrate()
        {
            using var session = _context.OpenSession();
            return session.Query<LegacySubscriptionMigrationEntity>().ToList().Count == 0;
        }

        public void MaskAsMigrated()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // The entity is saved with default values. Its presence alone is the signal.
            session.Save(new LegacySubscriptionMigrationEntity());
            transaction.Commit();
        }
    }
}
