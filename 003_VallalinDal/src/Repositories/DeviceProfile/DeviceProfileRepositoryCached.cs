/*
 * Caches device profile, API block, API variable and parameter lookups from
 * DeviceProfileRepository in a LazyCache store. Each read takes the shared reader lock, records
 * its key in _cacheKeys and returns the cached value or runs the repository query once, keeping it
 * for DbCacheTimeOut. Parameter writes take the writer lock, call the database and then evict
 * every recorded key, while block and variable updates evict only their own single entry before
 * writing. ClearCache runs the full eviction when a message arrives on any of the three
 * InvalidationChannels, covering model database updates, parameter set changes and host removal.
 */
using System.Collections.Concurrent;
using Vallalin.Common.Profile;
using System.Diagnostics.CodeAnalysis;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Nito.AsyncEx;
using Telemetry.Api;
using Vallalin.Dal.Telemetry;
using System.Diagnostics;

namespace Vallalin.Dal.Repositories.DeviceProfile
{
    public class DeviceProfileRepositoryCached : RepositoryCached, IDeviceProfileRepository
    {
        /// <summary>
        /// Records every key this class has put into the shared cache so that ClearCacheInternal
        /// can evict exactly those entries; the value only mirrors the key.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _cacheKeys = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Reads share the reader side and run concurrently; writes and clears hold the writer side
        /// so no read can re-add an entry while eviction or a database change is in progress.
        /// </summary>
        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new AsyncReaderWriterLock();

        private readonly DeviceProfileRepository _repository;
        private readonly IAppCache _cache;

        /// <summary>
        /// Several cached keys include a host id, so a host removal message clears them along with
        /// everything else.
        /// </summary>
        public override IEnumerable<string> InvalidationChannels => new[]
        {
            CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated,
            CacheInvalidationRedisChannels.ParameterSetChanged,
            HostRedisNotificationChannels.HostRemoved
        };

        public DeviceProfileRepositoryCached(
            DeviceProfileRepository repository
            , IAppCache cache
        )
        {
            _repository = repository;
            _cache = cache;
        }

        /// <summary>
        /// The channel argument is not used: every channel triggers a full clear, and the
        /// synchronous WriterLock blocks the thread until current readers finish.
        /// </summary>
        public override void ClearCache(string ignored)
        {
            using (_asyncReaderWriterLock.WriterLock())
            {
                ClearCacheInternal();
            }
        }

        public async Task<IList<DeviceProfileEntity>> FindByModelId(long modelId)
        {
            // The tracing activity spans both the wait for the lock and the cached lookup, and
            // ends when the method returns.
            using var _ = Telemetry.Tracing.Activity.Source.StartActivity(this, nameof(FindByModelId), ActivityKind.Internal);

            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<DeviceProfileEntity>>> factory = 
                    () => _repository.FindByModelId(modelId);
                // Each lookup kind uses its own key prefix, so model 7 maps to "m:7" and profile 7
                // to "p:7" without colliding.
                string cacheKey = $"m:{modelId}";

                // The key is recorded before the lookup, so a clear removes it even while the
                // factory is still running.
                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<DeviceProfileEntity> FindOne(int profileId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<DeviceProfileEntity>> factory =
                    () => _repository.FindOne(profileId);
                string cacheKey = $"p:{profileId}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<ProfileMetadata?> GetProfileMetadataByHost(ProfileInfo profile, int hostId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<ProfileMetadata?>> factory =
                    () => _repository.GetProfileMetadataByHost(profile, hostId);
                // Profile 5 for host 9 gives the key "pm.5_9"; a null metadata result is cached
                // like any other value.
                string cacheKey = $"pm.{profile.ProfileId}_{hostId}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<long> GetProfileMaxIdAsync()
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<long>> factory = () => _repository.GetProfileMaxIdAsync();
                // Takes no arguments, so the method name alone is the key; the cached maximum is
                // not updated by later inserts until it expires or a write or invalidation clears
                // the cache.
                string cacheKey = nameof(GetProfileMaxIdAsync);

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<long> GetBlockMaxIdAsync()
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<long>> factory = () => _repository.GetBlockMaxIdAsync();
                string cacheKey = nameof(GetBlockMaxIdAsync);

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<long> GetVariableMaxIdAsync()
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<long>> factory = () => _repository.GetVariableMaxIdAsync();
                string cacheKey = nameof(GetVariableMaxIdAsync);

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task SaveParameters(IEnumerable<DeviceModelParameterEntity> parameters)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // The database is written first and the cache cleared afterwards, both under the
                // writer lock; if the write throws, the clear is skipped and cached entries
                // remain.
                await _repository.SaveParameters(parameters);
                ClearCacheInternal();
            }
        }

        public async Task DeleteParametersFromBlocks(Dictionary<int, HashSet<string>> parametersToBeRemoved, int hostId)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // Eviction is always complete here, not limited to the given blocks or host.
                await _repository.DeleteParametersFromBlocks(parametersToBeRemoved, hostId);
                ClearCacheInternal();
            }
        }

        public async Task ChangeParametersMissed(Dictionary<int, HashSet<string>> parametersToBeChanged, int hostId, bool missed)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                await _repository.ChangeParametersMissed(parametersToBeChanged, hostId, missed);
                ClearCacheInternal();
            }
        }

        public async Task<IList<ApiVariableEntity>> GetApiVariableByIds(ISet<int> varIds)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<ApiVariableEntity>>> factory =
                    () => _repository.GetApiVariableByIds(varIds);
                // Ids are joined in the set's enumeration order, so {3, 8} gives
                // "GetApiVariableByIds_3_8"; the same ids enumerated in a different order produce
                // a separate entry.
                string cacheKey = $"{nameof(GetApiVariableByIds)}_{string.Join('_', varIds)}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<IList<DeviceProfileEntity>> GetProfilesByModelId(int modelId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<DeviceProfileEntity>>> factory =
                    () => _repository.GetProfilesByModelId(modelId);
                string cacheKey = $"{nameof(GetProfilesByModelId)}_{modelId}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<ApiObjectBlockEntity> GetApiBlockById(int blockId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<ApiObjectBlockEntity>> factory =
                    () => _repository.GetApiBlockById(blockId);
                // This key has the same form that UpdateApiBlock removes.
                string cacheKey = $"block{blockId}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task UpdateApiBlock(ApiObjectBlockEntity block)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // Only this block's own entry is evicted; lists such as blocksByProfile keep their
                // cached copies until they expire or a full clear runs.
                string cacheKey = $"block{block.Id}";
                _cacheKeys.TryRemove(cacheKey, out _);
                // The entry is removed before the database update, and the writer lock keeps
                // readers from caching the old block while the update runs.
                _cache.Remove(cacheKey);
                await _repository.UpdateApiBlock(block);
            }
        }

        public async Task<IList<ApiObjectBlockEntity>> GetBlocksByProfileId(int profileId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<ApiObjectBlockEntity>>> factory =
                    () => _repository.GetBlocksByProfileId(profileId);
                string cacheKey = $"blocksByProfile{profileId}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<ApiVariableEntity> GetApiVariableById(int variableId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<ApiVariableEntity>> factory =
                    () => _repository.GetApiVariableById(variableId);
                // Variable 12 gives "variable12", the same key that UpdateApiVariable removes.
                string cacheKey = $"variable{variableId}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task UpdateApiVariable(ApiVariableEntity var)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // As with blocks, only this variable's entry is evicted; other lists that contain
                // it stay cached.
                string cacheKey = $"variable{var.Id}";
                _cacheKeys.TryRemove(cacheKey, out _);
                _cache.Remove(cacheKey);
                await _repository.UpdateApiVariable(var);
            }
        }

        public async Task<HashSet<ApiVariableEntity>> GetApiVariablesFromBlock(int apiObjectBlockId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<HashSet<ApiVariableEntity>>> factory =
                    () => _repository.GetApiVariablesFromBlock(apiObjectBlockId);
                string cacheKey = $"variablesFromBlock{apiObjectBlockId}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<HashSet<DeviceModelParameterEntity>> GetHostParametersFromApiVariable(int variableId, int hostId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<HashSet<DeviceModelParameterEntity>>> factory =
                    () => _repository.GetHostParametersFromApiVariable(variableId, hostId);
                // Both ids are in the key, so variable 4 for host 9 gives
                // "hostParametersFromVariable4_9" and each host gets its own entry.
                string cacheKey = $"hostParametersFromVariable{variableId}_{hostId}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<HashSet<DeviceModelParameterEntity>> GetAllParametersFromApiVariable(int variableId, int hostId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<HashSet<DeviceModelParameterEntity>>> factory =
                    () => _repository.GetAllParametersFromApiVariable(variableId, hostId);
                // The "all" prefix keeps these entries apart from the host-only ones, which take
                // the same two ids.
                string cacheKey = $"allParametersFromVariable{variableId}_{hostId}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        public async Task<string> GetProfileJson(long modelId, int profileId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<string>> factory =
                    () => _repository.GetProfileJson(modelId, profileId);
                // Model 4 and profile 2 give "nameof(GetProfileJson)_4_2"; the cached JSON is
                // dropped only by expiry or a full clear.
                string cacheKey = $"nameof(GetProfileJson)_{modelId}_{profileId}";

                _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
                return await _cache.GetOrAddAsync(cacheKey, factory, DbCacheTimeOut.Value);
            }
        }

        private void ClearCacheInternal()
        {
            // Callers hold the writer lock, so no reader adds a key between this loop and the
            // Clear below.
            foreach (var c in _cacheKeys)
            {
                _cache.Remove(c.Key);
            }
            _cacheKeys.Clear();
        }
    }
}
