/*
 * Loads a device model's JSON and one of its profile JSONs from repositories, parses them into a
 * ProfileInfo, fills in numeric ids from an id-map repository, and caches the result. A
 * reader-writer lock separates lookups, which hold the reader side, from cache invalidation, which
 * holds the writer side. Invalidation is triggered by a Redis pub/sub message. Every cache key
 * handed to the cache is also recorded in a local dictionary, so the invalidation handler can
 * remove each cached profile and then forget the keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.IdMap;
using Vallalin.Inventory.Parsing;
using log4net;
using LazyCache;
using Nito.AsyncEx;
using Telemetry.Api;

namespace Vallalin.SharedLogic.Services
{
    public class ProfileJsonDatabaseService
    {
        private readonly IAppCache _cache;
        private readonly IDeviceModelRepository _deviceModelRepository;
        private readonly IDeviceProfileRepository _deviceProfileRepository;
        private readonly IIdMapRepository _idMapRepository;
        /// <summary>
        /// Every key ever passed to _cache, so OnDeviceModelDatabaseUpdated knows what to remove;
        /// only the keys matter, and each value equals its key.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _cacheKeys = new();
        /// <summary>
        /// Lookups share the reader side; invalidation takes the writer side, so it waits for
        /// running lookups and blocks new ones until the cache and key set are cleared together.
        /// </summary>
        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();
        private readonly ILog _log = LogManager.GetLogger(typeof(ProfileJsonDatabaseService));

        public ProfileJsonDatabaseService(IAppCache cache, IDeviceModelRepository deviceModelRepository,
            IDeviceProfileRepository deviceProfileRepository, IIdMapRepository idMapRepository,
            RedisPubSubRepository redisPubSubRepository)
        {
            _cache = cache;
            _deviceModelRepository = deviceModelRepository;
            _deviceProfileRepository = deviceProfileRepository;
            _idMapRepository = idMapRepository;

            // The handler runs whenever the DeviceModelDatabaseUpdated channel fires; the message
            // body is ignored.
            redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated,
                OnDeviceModelDatabaseUpdated);
        }

        public async Task<ProfileInfo?> TryFindProfile(long modelId, int profileId, bool initVarIds = true)
        {
            using var activity = Telemetry.Tracing.Activity.Source.StartActivity(this, nameof(TryFindProfile));

            // Held across the repository reads and the cache fill, so an invalidation cannot run
            // between reading the JSON and caching the parsed result.
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                ProfileInfo? profileInfo = null;
                try
                {
                    var modelJsonStr = await _deviceModelRepository.GetModelJson(modelId);
                    // Blank or whitespace JSON counts as missing and returns null before anything
                    // is cached.
                    if (string.IsNullOrWhiteSpace(modelJsonStr))
                    {
                        _log.Error($"Model json not found for Model Id {modelId}");
                        return null;
                    }

                    var profileJsonStr = await _deviceProfileRepository.GetProfileJson(modelId, profileId);
                    if (string.IsNullOrWhiteSpace(profileJsonStr))
                    {
                        _log.Error($"Profile json not found for Model Id {modelId} and profile id {profileId}");
                        return null;
                    }

                    // For example, modelId 5, profileId 3 and initVarIds true give "5_3_True"; the
                    // flag is part of the key so a profile cached without block and variable ids
                    // is not served to a caller that needs them.
                    var key = $"{modelId}_{profileId}_{initVarIds}";
                    // Recorded before the cache call so the key is known to invalidation even if
                    // the factory below throws.
                    _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                    profileInfo =
                        await _cache.GetOrAddAsync(key,
                            async () =>
                            {
                                // Runs only on a cache miss; ids are filled in before caching, so
                                // cached profiles already carry their numeric ids.
                                var profile = ProfileParser.ParseStringJsons(modelJsonStr, profileJsonStr);
                                await InitializeIds(profile, initVarIds);
                                return profile;
                            }, DbCacheTimeOut.Value);
                }
                catch (Exception)
                {
                }

                // Stays null when anything in the try block throws, so a failure reaches the
                // caller the same way as a not-found profile.
                return profileInfo;
            }
        }

        /// <summary>
        /// Resolves each global unique id through the id map and writes the numeric value onto the
        /// object: the model and profile always, and each block and variable only when initVarIds
        /// is true.
        /// </summary>
        public async Task InitializeIds(ProfileInfo profile, bool initVarIds = true)
        {
            var modelIdMap = await _idMapRepository.GetAsync(profile.Model.GetModelGlobalUniqueId())
                .ConfigureAwait(false);
            profile.Model.ModelId = (int)modelIdMap.NumericId;

            var profileIdMap = await _idMapRepository.GetAsync(profile.GetProfileGlobalUniqueId())
                .ConfigureAwait(false);
            profile.ProfileId = (int)profileIdMap.NumericId;

            if (initVarIds)
            {
                foreach (var block in profile.AllBlocks)
                {
                    var blockMapId =
                        await _idMapRepository.GetAsync(profile.GetBlockGlobalUniqueId(block))
                            .ConfigureAwait(false);
                    block.Id = (int)blockMapId.NumericId;
                }

                foreach (var variable in profile.AllVariables)
                {
                    var variableIdMap = await _idMapRepository.GetAsync(profile.GetVariableGlobalUniqueId(variable))
                        .ConfigureAwait(false);
                    variable.Id = (int)variableIdMap.NumericId;
                }
            }
        }

        public Task<IList<DeviceProfileEntity>> GetProfileIdsByModelId(int modelId)
        {
            return _deviceProfileRepository.GetProfilesByModelId(modelId);
        }

        /// <summary>
        /// The writer lock here is synchronous and blocks this callback until all readers release;
        /// keys are cleared only after each cached entry is removed.
        /// </summary>
        private void OnDeviceModelDatabaseUpdated(string _)
        {
            using (_asyncReaderWriterLock.WriterLock())
            {
                foreach (var cacheKey in _cacheKeys)
                {
                    _cache.Remove(cacheKey.Key);
                }

                _cacheKeys.Clear();
            }
        }
    }
}
