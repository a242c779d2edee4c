/*
 * Reads the whole legacy_subscription table and can then remove it with raw SQL. GetAll has to run
 * before DropTable, because once the table is dropped, queries against it fail.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Dal.Repositories.LegacySubscriptionMigration
{
    public class LegacySubscriptionRepository
    {
        private readonly DbContext _context;

        public LegacySubscriptionRepository(DbContext context)
        {
            _context = context;
        }

        public IList<LegacySubscriptionEntity> GetAll()
        {
            using var session = _context.OpenSession();
            // ToList loads the rows into memory before the using declaration disposes the session,
            // so the caller gets a filled list.
            var result = session.Query<LegacySubscriptionEntity>().ToList();
            return result;
        }

        public void DropTable()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // The DDL runs inside the transaction, and the drop takes effect once Commit is
            // reached.
            var query = session.CreateSQLQuery("DROP TABLE legacy_subscription;");
            query.ExecuteUpdate();
            transaction.Commit();
        }
    }
}
