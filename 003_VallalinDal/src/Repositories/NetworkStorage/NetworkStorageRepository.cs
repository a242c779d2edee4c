/*
 * Reads and writes network storage entities, with a fresh session for each call. GetAsync assumes
 * that at most one row exists. SaveAsync and DeleteAsync each wrap their single operation in a
 * transaction and pass the caller's cancellation token through.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.NetworkStorage
{
    public class NetworkStorageRepository : INetworkStorageRepository
    {
        private readonly DbContext _context;

        public NetworkStorageRepository(DbContext context)
        {
            _context = context;
        }

        public async Task<NetworkStorageEntity> GetAsync(CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            // SingleOrDefaultAsync returns null when the table is empty and throws when it has
            // more than one row.
            return await session.Query<NetworkStorageEntity>().SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task SaveAsync(NetworkStorageEntity storage, CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // SaveOrUpdateAsync inserts or updates the row depending on the entity's identifier
            // state.
            await session.SaveOrUpdateAsync(storage, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteAsync(NetworkStorageEntity storage, CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            await session.DeleteAsync(storage, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
