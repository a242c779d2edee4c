/*
 * Tracks a one-time step with a marker table. ShouldEncrypt is true only while the table has no
 * rows, and MarkAsEncrypted inserts one empty marker row so that every later check returns false.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System.Linq;

namespace Vallalin.Dal.Repositories.JsonEncryption
{
    public class JsonEncryptionRepository
    {
        private readonly DbContext _context;

        public JsonEncryptionRepository(DbContext context)
        {
            _context = context;
        }

        public bool ShouldEncrypt()
        {
            using var session = _context.OpenSession();
            // Every row is loaded and counted. Any number of marker rows above zero reads as done.
            return session.Query<JsonEncryptionEntity>().ToList().Count == 0;
        }

        public void MarkAsEncrypted()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            session.Save(new JsonEncryptionEntity());
            transaction.Commit();
        }
    }
}
