/*
 * Wraps HostConfigurationRepository with a LazyCache layer guarded by an async reader/writer lock.
 * Reads register a key built from method name and arguments in a side dictionary before the cache
 * runs the database query on a miss. Both Save overloads first remove keys whose text contains an
 * entity id, then clear every recorded key, and only then write. DeleteByHostId removes just the
 * keys whose text contains the host id. ClearCache runs the same full clear under the writer lock,
 * and is tied to four invalidation channels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using LazyCache;
using Nito.AsyncEx;

namespace Vallalin.Dal.Repositories.HostConfiguration
{
    public class HostConfigurationRepositoryCached : RepositoryCached, IHostConfigurationRepository
    {
        private readonly HostConfigurationRepository _repository;
        private readonly IAppCache _cache;
        private readonly ConcurrentDictionary<string, string> _cacheKeys = new();
        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();

        public HostConfigurationRepositoryCached(HostConfigurationRepository repository, IAppCache cache)
        {
            _repository = repository;
            _cache = cache;
        }

        /// <summary>
        /// Four channels whose messages are tied to this cache's invalidation.
        /// </summary>
        public override IEnumerable<string> InvalidationChannels => new[]
        {
            CacheInvalidationRedisChannels.HostConfigurationChanged, CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated, CacheInvalidationRedisChannels.BackupRestore, CacheInvalidationRedisChannels.ParameterSetChanged 
        };

        public override void ClearCache(string ignored)
        {
            using (_asyncReaderWriterLock.WriterLock())
            {
                ClearCacheInternal();
            }
        }

        public async Task<bool> CountIsTheSame(int hostId, int count)
        {
            // ConfigureAwait(false) also applies to acquiring the lock, so continuations do not
            // return to the caller's context.
            using (await _asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false))
            {
                Func<Task<bool>> factory = () => _repository.CountIsTheSame(hostId, count);
                // Host 12 and count 40 give "CountIsTheSame_12_40"; each count value asked about
                // is cached separately.
                var key = $"{nameof(CountIsTheSame)}_{hostId}_{count}";
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value)
                    .ConfigureAwait(false);
            }
        }

        public async Task<IList<HostConfigurationEntity>> FindByHostId(int hostId, bool includeDefaults)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false))
            {
                Func<Task<IList<HostConfigurationEntity>>> factory = () =>
                    _repository.FindByHostId(hostId, includeDefaults);
                // The flag is part of the key, e.g. "FindByHostId_12_False", because the two modes
                // return different row sets.
                var key = $"{nameof(FindByHostId)}_{hostId}_{includeDefaults}";
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value)
                    .ConfigureAwait(false);
            }
        }

        public async Task Save(HostConfigurationEntity hostConfiguration)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
            {
                // Matching is by substring, so id 5 also matches keys such as
                // "FindByHostId_15_True" or "CountIsTheSame_3_50".
                var key = hostConfiguration.Id.ToString();
                // ConcurrentDictionary permits TryRemove while it is being enumerated.
                foreach (var cacheKey in _cacheKeys.Where(x => x.Key.Contains(key)))
                {
                    _cache.Remove(cacheKey.Key);
                    _cacheKeys.TryRemove(cacheKey.Key, out _);
                }

                // Runs before the database write, but the writer lock is held until the save
                // finishes, so no reader can cache old data in between.
                ClearCacheInternal();
                await _repository.Save(hostConfiguration).ConfigureAwait(false);
            }
        }

        public async Task<HostConfigurationEntity> FindBy(int hostId, long parameterId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<HostConfigurationEntity>> factory = () => _repository.FindBy(hostId, parameterId);
                // The parameter id comes before the host id: host 12 and parameter 300 give
                // "FindBy_300_12".
                var key = $"{nameof(FindBy)}_{parameterId}_{hostId}";
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value)
                    .ConfigureAwait(false);
            }
        }

        public async Task Save(IList<HostConfigurationEntity> hostConfigurations)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
            {
                foreach (var hostConfiguration in hostConfigurations)
                {
                    // An entity with Id 0 gives "0", which matches every key containing that
                    // digit.
                    var key = hostConfiguration.Id.ToString();
                    foreach (var cacheKey in _cacheKeys.Where(x => x.Key.Contains(key)))
                    {
                        _cache.Remove(cacheKey.Key);
                        _cacheKeys.TryRemove(cacheKey.Key, out _);
                    }
                }

                ClearCacheInternal();
                await _repository.Save(hostConfigurations).ConfigureAwait(false);
            }
        }

        public async Task DeleteByHostId(int hostId)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
            {
                // Host 3 matches any key containing "3", e.g. "FindBy_31_7". Unlike the saves, no
                // full clear follows, so all other entries remain cached.
                var key = hostId.ToString();
                foreach (var cacheKey in _cacheKeys.Where(x => x.Key.Contains(key)))
                {
                    _cache.Remove(cacheKey.Key);
                    _cacheKeys.TryRemove(cacheKey.Key, out _);
                }

                // Still under the writer lock, so the removed keys cannot be refilled until the
                // rows are gone.
                await _repository.DeleteByHostId(hostId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Removes every recorded key from IAppCache and empties the record; callers hold the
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
