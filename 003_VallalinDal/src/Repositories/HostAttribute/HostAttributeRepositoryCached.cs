/*
 * Wraps HostAttributeRepository with a LazyCache layer. Every read is keyed by method name plus
 * arguments, and the key is recorded in a side dictionary, because entries can only be removed
 * from IAppCache by key. Reads share a reader lock, while every write and ClearCache take the
 * writer lock. Each write first completes against the database and then drops all recorded
 * entries. No reader can run during that time, so no stale result can be cached between the write
 * and the clear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using LazyCache;
using Nito.AsyncEx;

namespace Vallalin.Dal.Repositories.HostAttribute
{
    public class HostAttributeRepositoryCached : RepositoryCached, IHostAttributeRepository
    {
        private readonly HostAttributeRepository _repository;
        private readonly IAppCache _cache;
        /// <summary>
        /// Key set of everything put in the cache; the value is just the key again.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _cacheKeys = new();
        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();

        public HostAttributeRepositoryCached(HostAttributeRepository repository, IAppCache cache)
        {
            _repository = repository;
            _cache = cache;
        }

        /// <summary>
        /// The one channel whose messages are tied to this cache's invalidation.
        /// </summary>
        public override IEnumerable<string> InvalidationChannels => new[] {CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated};

        public override void ClearCache(string ignored)
        {
            // Synchronous lock: the calling thread blocks until all current readers have released.
            using (_asyncReaderWriterLock.WriterLock())
            {
                ClearCacheInternal();
            }
        }

        public async Task<HostAttributeEntity> FindByHostAndName(HostEntity host, string name)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<HostAttributeEntity>> factory = () => _repository.FindByHostAndName(host, name);
                // Host 7 and name "Vendor" give the key "FindByHostAndName_7_Vendor".
                var key = $"{nameof(FindByHostAndName)}_{host.Id}_{name}";
                // Registers the key; the update delegate keeps the existing value, so repeated
                // reads leave the dictionary unchanged.
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                // The factory hits the database only on a miss, and the result is kept for
                // DbCacheTimeOut.Value.
                return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<IList<HostAttributeEntity>> GetProfileAttributeByHostId(int hostId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostAttributeEntity>>> factory = () =>
                    _repository.GetProfileAttributeByHostId(hostId);
                var key = $"{nameof(GetProfileAttributeByHostId)}_{hostId}";
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task Save(HostAttributeEntity hostAttribute)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                await _repository.Save(hostAttribute);
                
                // Runs only after the save succeeds; if the save throws, the cached entries
                // remain.
                ClearCacheInternal();
            }
        }

        public async Task Save(IList<HostAttributeEntity> hostAttributes)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                await _repository.Save(hostAttributes);
                
                ClearCacheInternal();
            }
        }

        public async Task ReplaceProfileAttributesForHosts(ISet<int> hostIds, List<HostAttributeEntity> hostAttributes)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                await _repository.ReplaceProfileAttributesForHosts(hostIds, hostAttributes);
                
                ClearCacheInternal();
            }
        }
        
        /// <summary>
        /// Removes every recorded key from IAppCache and then empties the record; callers hold the
        /// writer lock.
        /// </summary>
        private void ClearCacheInternal()
        {
            foreach (var key in _cacheKeys)
            {
                _cache.Remove(key.Key);
            }
            
            _cacheKeys.Clear();
        }
    }
}
