/*
 * Gates and performs the subscription foreign key migration. ShouldMigrate is true while the
 * marker table is empty. MigrateForeignKeys rebinds subscription.user_id to app_users.legacy_id.
 * MaskAsMigrated inserts the marker row, after which ShouldMigrate returns false.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System.Linq;

namespace Vallalin.Dal.Repositories.LegacyUserMigration
{
    public class SubscriptionMigrationRepository
    {
        private readonly DbContext _context;

        public SubscriptionMigrationRepository(DbContext context)
        {
            _context = context;
        }

        public bool ShouldMigrate()
        {
            using var session = _context.OpenSession();
            return session.Query<SubscriptionMigrationEntity>().ToList().Count == 0;
        }

        public void MaskAsMigrated()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            session.Save(new SubscriptionMigrationEntity());
            transaction.Commit();
        }

        public void MigrateForeignKeys()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // The existing constraint is dropped first so that it can be re-created under the same
            // name with the new target. ON DELETE CASCADE removes a user's subscription rows when
            // the referenced app_users row is deleted.
            var query = session.CreateSQLQuery("ALTER TABLE subscription DROP CONSTRAINT fk_subscription_user_id;" +
                                               "ALTER TABLE subscription ADD CONSTRAINT fk_subscription_user_id FOREIGN KEY (user_id) REFERENCES app_users(legacy_id) ON DELETE CASCADE;");
            query.ExecuteUpdate();
            transaction.Commit();
        }
    }
}
