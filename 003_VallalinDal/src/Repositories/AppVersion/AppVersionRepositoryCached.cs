/*
 * Caches the decrypted app version in front of AppVersionRepository under the fixed key "Get". A
 * reader/writer lock lets reads run together, while Set takes the writer lock. This stops a read
 * from refilling the cache between the removal and the database write.
 */
using LazyCache;
using Nito.AsyncEx;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.AppVersion
{
    internal class AppVersionRepositoryCached : RepositoryCached, IAppVersionRepository
    {
        private readonly AppVersionRepository _repository;
        private readonly IAppCache _cache;

        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new AsyncReaderWriterLock();

        public AppVersionRepositoryCached(AppVersionRepository repository, IAppCache cache)
        {
            _repository = repository;
            _cache = cache;
        }

        public async Task<AppVersionEntity> Get()
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false))
            {
                var factory = new Func<Task<AppVersionEntity>>(() => _repository.Get());
                var key = $"Get";
                // On a miss the factory loads from the database, and the entry is kept for the
                // base class's DbCacheTimeOut.
                return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value).ConfigureAwait(false);
            }
        }

        public async Task Set(string value)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
            {
                // Removal happens before the write while readers are excluded. The next Get after
                // the lock is released therefore reloads the new value.
                _cache.Remove($"Get");

                await _repository.Set(value).ConfigureAwait(false);
            }
        }
    }
}
