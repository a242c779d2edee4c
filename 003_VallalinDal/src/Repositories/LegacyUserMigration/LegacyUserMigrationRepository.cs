/*
 * Gates the legacy user migration with a marker table and uses the row count as a step counter.
 * With 0 rows, ShouldMigrate is true. MaskAsMigrated brings the count to 1. DropLegacyTables then
 * acts only at a count of 1 and raises it to 2, so MaskAsMigrated must come before
 * DropLegacyTables.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System.Linq;

namespace Vallalin.Dal.Repositories.LegacyUserMigration
{
    public class LegacyUserMigrationRepository
    {
        private readonly DbContext _context;

        public LegacyUserMigrationRepository(DbContext context)
        {
            _context = context;
        }

        public bool ShouldMigrate()
        {
            using var session = _context.OpenSession();
            return session.Query<LegacyUserMigrationEntity>().ToList().Count == 0;
        }

        public void MaskAsMigrated()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            session.Save(new LegacyUserMigrationEntity());
            transaction.Commit();
        }

        public void DropLegacyTables()
        {
            using var session = _context.OpenSession();
            // This checks for exactly one row. Example: after MaskAsMigrated the count is 1, so
            // the tables are dropped and a second marker makes it 2. On a repeated call the count
            // is 2 and nothing happens.
            var needToDrop = session.Query<LegacyUserMigrationEntity>().ToList().Count == 1;
            if (needToDrop)
            {
                using var transaction = session.BeginTransaction();
                session.Save(new LegacyUserMigrationEntity());
                // The new marker row and the DROP statements are committed in the same
                // transaction.
                var query = session.CreateSQLQuery("DROP TABLE auth_token;DROP TABLE auth_user;");
                query.ExecuteUpdate();
                transaction.Commit();
            }
        }
    }
}
