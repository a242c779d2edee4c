/*
 * Reads and writes the single app version row, with its value encrypted at rest. Set encrypts the
 * text before storing it, and Get decrypts the loaded value before returning it, so callers only
 * see plain text. Each call uses its own session.
 */
using Vallalin.Common.Cryptography;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.AppVersion
{
    internal class AppVersionRepository : IAppVersionRepository
    {
        private readonly DbContext _context;
        private readonly IEncryptor _encryptor;

        public AppVersionRepository(DbContext context, IEncryptor encryptor)
        {
            _context = context;
            _encryptor = encryptor;
        }

        public async Task<AppVersionEntity> Get()
        {
            using (var session = _context.OpenSession())
            {
                // SingleOrDefaultAsync returns null for an empty table and throws if there is more
                // than one row.
                var result = await session.Query<AppVersionEntity>().SingleOrDefaultAsync().ConfigureAwait(false);
                if (result != null)
                {
                    result.Value = _encryptor.Decrypt(result.Value);
                }

                return result;
            }
        }

        public async Task Set(string value)
        {
            var encryptedValue = _encryptor.Encrypt(value);
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Reuses the existing row or creates one. SaveOrUpdateAsync then inserts or
                    // updates, so the table stays at one row.
                    var appVersion = await session.Query<AppVersionEntity>().SingleOrDefaultAsync().ConfigureAwait(false) ?? new AppVersionEntity();
                    appVersion.Value = encryptedValue;

                    await session.SaveOrUpdateAsync(appVersion).ConfigureAwait(false);
                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
