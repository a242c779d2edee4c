/*
 * Runs raw SQL and one LINQ count against the user tables through NHibernate sessions. Users are
 * linked by id between aspnet_users and app_users and looked up mostly by legacy_id. Each method
 * opens and disposes its own session. The writing methods commit their own transaction, so a
 * failure before Commit leaves nothing committed.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.AppUser
{
    public class AppUserRepository
    {
        private readonly DbContext _context;

        public AppUserRepository(DbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Sets legacy_id on the app_users row whose id matches the aspnet_users row with this user
        /// name. If no user name matches, no row changes and no error is raised.
        /// </summary>
        public void SetLegacyId(string userName, int legacyId)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    var query = session.CreateSQLQuery("UPDATE app_users SET legacy_id=:legacyId WHERE id IN (SELECT id from aspnet_users where user_name=:userName);");
                    query.SetParameter("legacyId", legacyId);
                    query.SetParameter("userName", userName);
                    query.ExecuteUpdate();

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// The start value is interpolated into the statement. It is an int, so the SQL holds only
        /// its digits, such as RESTART WITH 100.
        /// </summary>
        public void RestartLegacyIdSequence(int start)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    var query = session.CreateSQLQuery($"ALTER SEQUENCE user_legacy_integer_id RESTART WITH {start};");
                    query.ExecuteUpdate();

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Counts hosts whose OwnerId equals userId and returns 0 when there are none.
        /// </summary>
        public async Task<long> GetOwnedDeviceCount(int userId)
        {
            using (var session = _context.OpenSession())
            {
                return await session.Query<HostEntity>().Where(x => x.OwnerId == userId).LongCountAsync(); 
            }
        }

        /// <summary>
        /// UniqueResultAsync returns null when no row matches and throws when more than one row
        /// does.
        /// </summary>
        public async Task<long?> GetTelegramUserId(int legacyId)
        {
            using (var session = _context.OpenSession())
            {
                var query = session.CreateSQLQuery($"SELECT telegram_user_id from app_users where legacy_id={legacyId};");
                var result = await query.UniqueResultAsync<long?>();
                return result;
            }
        }

        /// <summary>
        /// Expects exactly one matching row with a non-null create_date. With no row, queryResult
        /// is null and the indexing throws. update_date may be null and maps to a null DateTime?.
        /// </summary>
        public async Task<Tuple<DateTime, DateTime?>> GetCreateAndUpdateDates(int legacyId)
        {
            using (var session = _context.OpenSession())
            {
                var query = session.CreateSQLQuery($"SELECT create_date, update_date from app_users where legacy_id={legacyId};");
                var queryResult = await query.UniqueResultAsync<object[]>();

                var createDate = (DateTime)queryResult[0];
                var updateDate = (DateTime?)queryResult[1];

                return new Tuple<DateTime, DateTime?>(createDate, updateDate);
            }
        }
        /// <summary>
        /// The id argument is a legacy id. It is mapped through app_users.legacy_id to the
        /// aspnet_users row that holds the email.
        /// </summary>
        public async Task<string> GetUserEmail(int id)
        {
            using (var session = _context.OpenSession())
            {
                var query = session
                    .CreateSQLQuery($"SELECT email from aspnet_users where id in (select id from app_users where legacy_id={id});");
                var result = await query.UniqueResultAsync<string>();
                return result;
            }
        }

        /// <summary>
        /// Keeps only aspnet_users rows whose id belongs to the app_users row with legacy_id 1. If
        /// no such row exists, the subquery is empty and every aspnet_users row is deleted.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteAllExceptRootUser()
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    var query = session.CreateSQLQuery($"delete from aspnet_users where id not in (select id from app_users where legacy_id=1)");
                    await query.ExecuteUpdateAsync();
                    await transaction.CommitAsync();
                }
            }
        }
    }
}
