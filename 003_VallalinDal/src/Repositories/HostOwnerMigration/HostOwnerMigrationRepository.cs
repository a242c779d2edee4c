/*
 * Records whether the host owner schema change has been applied and applies it. A caller checks
 * ShouldMigrate, runs AddDeviceOwnersMigration, then calls MaskAsMigrated so that later checks
 * return false.
 */
using System.Linq;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.HostOwnerMigration;

public class HostOwnerMigrationRepository
{
    private readonly DbContext _context;

    public HostOwnerMigrationRepository(DbContext context)
    {
        _context = context;
    }

    public bool ShouldMigrate()
    {
        using var session = _context.OpenSession();

        var migrationCheckQuery = session.Query<HostOwnerMigrationEntity>();

        // Any stored marker row, however many, means the migration is done; an empty table means
        // it still has to run.
        return migrationCheckQuery.ToList().Count == 0;
    }

    public void AddDeviceOwnersMigration()
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // Existing hosts rows get owner_id 1 through the default, so that value must exist
                // in app_users.legacy_id for the foreign key to be added.
                var createColumOwnerIdQuery = session.CreateSQLQuery(@"ALTER TABLE hosts ADD COLUMN owner_id integer NOT NULL DEFAULT 1;ALTER TABLE hosts ADD CONSTRAINT fk_owner_id FOREIGN KEY (owner_id) REFERENCES app_users (legacy_id);");
                createColumOwnerIdQuery.ExecuteUpdate();

                transaction.Commit();
            }
        }
    }

    public void MaskAsMigrated()
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // The saved row carries no data; its presence alone is what ShouldMigrate checks.
                session.Save(new HostOwnerMigrationEntity());

                transaction.Commit();
            }
        }
    }
}
