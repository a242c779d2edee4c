/*
 * Wraps LicenseRepository with a LazyCache layer guarded by an async reader-writer lock. GetAll
 * runs under the reader lock, serves cached results and records every key it uses. Writes take the
 * writer lock, remove all recorded keys and then call the inner repository. This way no reader can
 * fill the cache while a write is in progress.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using LazyCache;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace Vallalin.Dal.Repositories.License
{
    internal class LicenseRepositoryCached : RepositoryCached, ILicenseRepository
    {
        private readonly LicenseRepository _repository;
        private readonly IAppCache _cache;
        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();
        /// <summary>
        /// This holds the cache keys this instance has added, so that ClearCacheInternal can remove
        /// exactly those keys. The values are unused copies of the keys.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _cacheKeys = new();

        public LicenseRepositoryCached(LicenseRepository repository, IAppCache cache)
        {
            _repository = repository;
            _cache = cache;
        }

        public async Task<IList<LicenseEntity>> GetAll() {
            using (await _asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false)) {
                Func<Task<IList<LicenseEntity>>> factory = () => _repository.GetAll();
                var key = nameof(GetAll);
                // The key is recorded before the lookup. The value factory keeps an existing entry
                // unchanged.
                _cacheKeys.AddOrUpdate(key, key, static (_, v) => v);
                // The factory runs only on a cache miss. Its result then stays cached for
                // DbCacheTimeOut.Value or until a write clears it.
                return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value).ConfigureAwait(false);
            }
        }

        public async Task Save(string id, string value) {
            using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false)) {
                // The cache is cleared before the inner write runs. Readers are blocked until the
                // writer lock is released, so none of them can cache the old data in between.
                ClearCacheInternal();
                await _repository.Save(id, value).ConfigureAwait(false);
            }
        }

        public async Task DeleteAll() {
            using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false)) {
                ClearCacheInternal();
                await _repository.DeleteAll().ConfigureAwait(false);
            }
        }

        public async Task<LicenseEntity> Delete(string id) {
            using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false)) {
                ClearCacheInternal();
                return await _repository.Delete(id).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// This must be called while the writer lock is held. Otherwise a reader could add a key
        /// between the loop and the Clear call, and that key would then never be removed.
        /// </summary>
        private void ClearCacheInternal()
        {
            foreach (var cacheKey in _cacheKeys)
            {
                _cache.Remove(cacheKey.Key);
            }

            _cacheKeys.Clear();
        }
    }
}
