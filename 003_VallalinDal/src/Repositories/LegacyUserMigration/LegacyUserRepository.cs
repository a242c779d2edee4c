/*
 * Loads every legacy user row in one query and returns the rows as a list.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Dal.Repositories.LegacyUserMigration
{
    public class LegacyUserRepository
    {
        private DbContext _context;

        public LegacyUserRepository(DbContext context)
        {
            _context = context;
        }

        public IList<LegacyUser> GetAll()
        {
            using var session = _context.OpenSession();
            // ToList materializes the rows before the session is disposed, so the returned list
            // does not depend on an open session.
            var result = session.Query<LegacyUser>().ToList();
            return result;
        }
    }
}
