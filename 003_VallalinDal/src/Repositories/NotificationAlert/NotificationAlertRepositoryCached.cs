/*
 * Caches alert queries from NotificationAlertRepository in LazyCache, behind an async
 * reader-writer lock. Reads run under the reader lock and record their keys. Saves, deletes and
 * external invalidations take the writer lock and remove every recorded key, so the next read
 * fetches fresh data. Invalidation arrives through the ClearCache override for the channels that
 * InvalidationChannels lists.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using LazyCache;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace Vallalin.Dal.Repositories.NotificationAlert
{
    internal class NotificationAlertRepositoryCached : RepositoryCached, INotificationAlertRepository
    {
        private readonly NotificationAlertRepository _repository;
        private readonly IAppCache _cache;
        private readonly ConcurrentDictionary<string, string> _cacheKeys = new();
        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();

        public NotificationAlertRepositoryCached(NotificationAlertRepository repository, IAppCache cache)
        {
            _repository = repository;
            _cache = cache;
        }

        /// <summary>
        /// These are the two invalidation channels for which the base class is expected to call
        /// ClearCache. A new array is built on every access.
        /// </summary>
        public override IEnumerable<string> InvalidationChannels => new[]
            { CacheInvalidationRedisChannels.HostMaintenance, CacheInvalidationRedisChannels.BackupRestore };

        /// <summary>
        /// The channel name is not used, because every channel clears all keys. The synchronous
        /// writer lock blocks the calling thread until all readers have left.
        /// </summary>
        public override void ClearCache(string ignored)
        {
            using (_asyncReaderWriterLock.WriterLock())
            {
                ClearCacheInternal();
            }
        }

        public async Task<NotificationAlertEntity> GetActiveForHost(int hostId)
        {
            using (_asyncReaderWriterLock.ReaderLock())
            {
                Func<Task<NotificationAlertEntity>> factory = () => _repository.GetActiveForHost(hostId);
                // Each host gets its own entry. Example: hostId 7 yields the key
                // "GetActiveForHost_7", so clearing one host's data means clearing all keys.
                var key = $"{nameof(GetActiveForHost)}_{hostId}";
                _cacheKeys.AddOrUpdate(key, key, static (_, v) => v);
                // The factory queries the repository only when the key is missing. The result is
                // kept for DbCacheTimeOut.Value.
                return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task Save(NotificationAlertEntity notificationAlertEntity)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // The save completes before the cache is cleared. The writer lock keeps readers
                // out until both steps are done.
                await _repository.Save(notificationAlertEntity);
                ClearCacheInternal();
            }
        }

        public async Task<IList<NotificationAlertEntity>> GetAllFinished()
        {
            using (_asyncReaderWriterLock.ReaderLock())
            {
                Func<Task<IList<NotificationAlertEntity>>> factory = () => _repository.GetAllFinished();
                var key = nameof(GetAllFinished);
                _cacheKeys.AddOrUpdate(key, key, static (_, v) => v);
                return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
            }
        }

        /// <summary>
        /// The whole cache is cleared after the delete, not only the entries for the deleted
        /// alerts.
        /// </summary>
        public async Task Delete(List<NotificationAlertEntity> notificationAlerts)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                await _repository.Delete(notificationAlerts);
                ClearCacheInternal();
            }
        }

        /// <summary>
        /// The caller must hold the writer lock. The loop removes each recorded key from the shared
        /// cache, and the list of keys is then reset.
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
