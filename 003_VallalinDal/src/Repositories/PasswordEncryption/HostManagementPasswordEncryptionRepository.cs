/*
 * Keeps a one-time marker for host management password encryption. An empty table means the work
 * is still due, and MarkAsEncrypted records it as done by inserting one row.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.PasswordEncryption
{
    public class HostManagementPasswordEncryptionRepository
    {
        private readonly DbContext _context;

        public HostManagementPasswordEncryptionRepository(DbContext context)
        {
            _context = context;
        }

        public bool ShouldEncrypt()
        {
            using var session = _context.OpenSession();
            var result = session.Query<HostManagementPasswordEncryptionEntity>().ToList();
            // Any stored row, whatever it holds, makes this false.
            return result.Count == 0;
        }

        public void MarkAsEncrypted()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            session.Save(new HostManagementPasswordEncryptionEntity());
            transaction.Commit();
        }
    }
}
