/*
 * Gates and performs the telegram_messages migration. ShouldMigrate is true while the marker table
 * is empty. MigrateForeignKeysAndRename moves the message owner column onto app_users.legacy_id.
 * MaskAsMigrated inserts the marker row so that ShouldMigrate turns false.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System.Linq;

namespace Vallalin.Dal.Repositories.LegacyUserMigration
{
    public class TelegramMigrationRepository
    {
        private readonly DbContext _context;

        public TelegramMigrationRepository(DbContext context)
        {
            _context = context;
        }

        public bool ShouldMigrate()
        {
            using var session = _context.OpenSession();
            return session.Query<TelegramMigrationEntity>().ToList().Count == 0;
        }

        public void MigrateForeignKeysAndRename()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // Order matters here. The old constraint on auth_user_id is dropped, the column is
            // renamed to user_id, and only then is the new constraint added. The new constraint
            // names user_id, which does not exist before the rename.
            var query = session.CreateSQLQuery("ALTER TABLE telegram_messages DROP CONSTRAINT telegram_messages_auth_user_id_fkey;" +
                "ALTER TABLE telegram_messages RENAME COLUMN auth_user_id TO user_id;" +
                "ALTER TABLE telegram_messages ADD CONSTRAINT telegram_messages_user_id_fkey FOREIGN KEY (user_id) REFERENCES app_users(legacy_id) ON DELETE CASCADE;");
            query.ExecuteUpdate();
            transaction.Commit();
        }

        public void MaskAsMigrated()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            session.Save(new TelegramMigrationEntity());
            transaction.Commit();
        }
    }
}
