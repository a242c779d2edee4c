/*
 * Puts an in-process LazyCache layer in front of the database image repository. Reads share a
 * reader lock, record the cache key they use in _cacheKeys and return the cached entity or run the
 * database query once. Writes take the exclusive writer lock, evict every recorded key and then
 * call through to the database. ClearCache does the same eviction when a message arrives on the
 * channel listed in InvalidationChannels, so cached images are dropped when device model data
 * changes.
 */
using System.Collections.Concurrent;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using LazyCache;
using Nito.AsyncEx;

namespace Vallalin.Dal.Repositories.DeviceModelImage
{
    class DeviceModelImageRepositoryCached : RepositoryCached, IDeviceModelImageRepository
    {
        /// <summary>
        /// Records every key this class has added to the shared cache so ClearCacheInternal can
        /// remove exactly those entries; the value only mirrors the key.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _cacheKeys = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Lookups share the reader side and run in parallel, while eviction and writes hold the
        /// writer side so no read can re-add an entry during a clear.
        /// </summary>
        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new AsyncReaderWriterLock();

        private readonly DeviceModelImageRepository _repository;
        private readonly IAppCache _cache;

        public override IEnumerable<string> InvalidationChannels => new[]
        {
            CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated
        };

        /// <summary>
        /// The channel name is not used: any invalidation clears all image entries, and the
        /// synchronous WriterLock blocks the thread until active readers finish.
        /// </summary>
        public override void ClearCache(string ignored)
        {
            using (_asyncReaderWriterLock.WriterLock())
            {
                ClearCacheInternal();
            }
        }

        public DeviceModelImageRepositoryCached(
            DeviceModelImageRepository repository
            , IAppCache cache
        )
        {
            _repository = repository;
            _cache = cache;
        }

        public async Task<DeviceModelImageEntity> Get(long deviceModelId, DeviceImageKind kind)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<DeviceModelImageEntity>> factory = () => _repository.Get(deviceModelId, kind);
                // For model 42 the key is "42_" followed by the kind's enum name, so each model
                // and kind pair gets its own entry.
                string cacheKey = $"{deviceModelId}_{kind:G}";

                // The key is recorded before the lookup, so a later clear removes it even while
                // the factory is still running.
                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                // Entries expire after DbImageCacheTimeOut from the RepositoryCached base unless a
                // write or invalidation removes them first.
                return await _cache.GetOrAddAsync(cacheKey, factory, DbImageCacheTimeOut.Value);
            }
        }

        public async Task<DeviceModelImageEntity?> CreateOrUpdate(DeviceModelImageEntity deviceModelImage)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // The cache is emptied before the database write; readers stay blocked until the
                // write completes, so none can cache the old row in between.
                ClearCacheInternal();
                return await _repository.CreateOrUpdate(deviceModelImage);
            }
        }

        public async Task DeleteAll()
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                ClearCacheInternal();
                await _repository.DeleteAll();
            }
        }

        private void ClearCacheInternal()
        {
            foreach (var c in _cacheKeys)
            {
                // Callers hold the writer lock, so no key is added between this loop and the Clear
                // below.
                _cache.Remove(c.Key);
            }
            _cacheKeys.Clear();
        }
    }
}
