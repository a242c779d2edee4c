/*
 * ShouldMigrate is true only while the permission migration table has no rows. MaskAsMigrated
 * inserts an empty row, so every later check returns false.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.PermissionMigration
{
    public class PermissionMigrationRepository
    {
        private readonly DbContext _context;

        public PermissionMigrationRepository(DbContext context)
        {
            _context = context;
        }

        public bool ShouldMigrate()
        {
            using var session = _context.OpenSession();
            var result = session.Query<PermissionMigrationEntity>().ToList();
            return result.Count == 0;
        }

        public void MaskAsMigrated()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // Each call adds another row, and any number of rows still reads as migrated.
            session.Save(new PermissionMigrationEntity());
            transaction.Commit();
        }
    }
}
