/*
 * Caches GetAllByModel results from DeviceModelAttributeRepository in an IAppCache, keyed by model
 * id. Every key it adds is also recorded, so that ClearCache can remove exactly those entries.
 * Lookups take the reader side of an async reader-writer lock, so they can run together, while
 * ClearCache takes the writer side, so no key can be added while the keys are being removed.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using LazyCache;
using Nito.AsyncEx;
using static Vallalin.Dal.Telemetry.Tracing;
using Telemetry.Api;
using System;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.DeviceModelAttribute
{
    public class DeviceModelAttributeRepositoryCached : RepositoryCached, IDeviceModelAttributeRepository
    {
        /// <summary>
        /// The dictionary is used as a concurrent set: each key maps to itself.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _cacheKeys = new ConcurrentDictionary<string, string>();
        private readonly DeviceModelAttributeRepository _repository;
        private readonly IAppCache _cache;
        
        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new AsyncReaderWriterLock();

        /// <summary>
        /// The single channel listed is DeviceModelDatabaseUpdated.
        /// </summary>
        public override IEnumerable<string> InvalidationChannels =>
            new[] { CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated };

        /// <summary>
        /// The argument is not used, and every recorded key is removed.
        /// </summary>
        public override void ClearCache(string ignored)
        {
            // The synchronous WriterLock blocks the calling thread until all readers in progress
            // have released the lock.
            using (_asyncReaderWriterLock.WriterLock())
            {
                foreach (var key in _cacheKeys)
                {
                    _cache.Remove(key.Key);
                }

                _cacheKeys.Clear();
            }
        }

        public DeviceModelAttributeRepositoryCached(DeviceModelAttributeRepository repository, IAppCache cache)
        {
            _repository = repository;
            _cache = cache;
        }
        
        public async Task<List<DeviceModelAttributeEntity>> GetAllByModel(long deviceModelId)
        {
            using var activity = Activity.Source.StartActivity(this, nameof(GetAllByModel), System.Diagnostics.ActivityKind.Internal);
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<List<DeviceModelAttributeEntity>>> factory = () => _repository.GetAllByModel(deviceModelId);
                // The key is simply the model id as text, for example 42 becomes "42".
                var key = $"{deviceModelId}";
                // The key is recorded before the fetch so that a later ClearCache removes it. For
                // an existing key the update keeps the same value.
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                // The factory queries the database only on a cache miss, and the entry expires
                // after DbCacheTimeOut.Value. Cache hits hand back the same list instance that was
                // stored.
                return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
            }
        }
    }
}
