/*
 * Gates and performs the group_note foreign key migration. ShouldMigrate is true while the marker
 * table is empty. MigrateForeignKeys points group_note.user_id at app_users.legacy_id.
 * MaskAsMigrated adds the marker row, which makes ShouldMigrate false afterwards.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System.Linq;

namespace Vallalin.Dal.Repositories.LegacyUserMigration
{
    public class GroupNoteMigrationRepository
    {
        private readonly DbContext _context;

        public GroupNoteMigrationRepository(DbContext context)
        {
            _context = context;
        }

        public bool ShouldMigrate()
        {
            using var session = _context.OpenSession();
            return session.Query<GroupNoteMigrationEntity>().ToList().Count == 0;
        }

        public void MaskAsMigrated()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            session.Save(new GroupNoteMigrationEntity());
            transaction.Commit();
        }

        public void MigrateForeignKeys()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // The constraint is dropped and re-added under the same name, because adding it
            // without the drop would collide with the existing one. With ON DELETE CASCADE,
            // deleting an app_users row also deletes its group_note rows. Both statements go in
            // one command within one transaction.
            var query = session.CreateSQLQuery("ALTER TABLE group_note DROP CONSTRAINT fk_group_note_user_id;" +
                                               "ALTER TABLE group_note ADD CONSTRAINT fk_group_note_user_id FOREIGN KEY (user_id) REFERENCES app_users(legacy_id) ON DELETE CASCADE;");
            query.ExecuteUpdate();
            transaction.Commit();
        }
    }
}
