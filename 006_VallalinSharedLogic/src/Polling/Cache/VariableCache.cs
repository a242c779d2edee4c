/*
 * Keeps, in memory and safely across threads, the last received value for each variable instance.
 * An instance is identified by variable id and host, plus an index and slot or a string index.
 * AddOrUpdate always overwrites the stored value and Get returns it, or null when nothing is
 * stored. When a pub/sub repository is supplied, each device-model-updated message prunes every
 * entry whose variable id no longer exists in the profile repository.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vallalin.Common.Profile;
using Vallalin.Common.Profile.Cache;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.DeviceProfile;

namespace Vallalin.SharedLogic.Polling.Cache;

public class VariableCache: IVariableCache
{
    /// <summary>
    /// Uses the custom comparer so that keys built separately by AddOrUpdate and Get count as equal
    /// by value rather than by reference.
    /// </summary>
    private readonly ConcurrentDictionary<VariableCacheKey, PrevVariable> _cache = new(new VariableCacheKeyComparer());
    private readonly IDeviceProfileRepository _deviceProfileRepository;
    
    private class VariableCacheKey
    {
        public int       VarId       { get; }
        public int?      Index       { get; }
        public int?      Slot        { get; }
        public string?    StringIndex { get; } // для таблиц, где индекс заранее неизвестен, например, Disk IBM Storwise (Drives)
        public int       HostId      { get; } // нужен, т.к. у программной модели sm и ее хоста одинаковые profile_id
        public VariableCacheKey(int varId, int? index, int? slot, string? stringIndex, int hostId)
        {
            VarId = varId;
            Index = index;
            Slot = slot;
            StringIndex = stringIndex;
            HostId = hostId;
        }
    }

    private class VariableCacheKeyComparer : IEqualityComparer<VariableCacheKey>
    {
        public bool Equals(VariableCacheKey x, VariableCacheKey y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            if (x.GetType() != y.GetType()) return false;
            // Keys match when VarId and HostId are equal and either Index and Slot both match, or a
            // non-null StringIndex matches.
            return x.VarId == y.VarId && x.HostId == y.HostId && (x.Index == y.Index && x.Slot == y.Slot || x.StringIndex != null && x.StringIndex == y.StringIndex);
        }

        /// <summary>
        /// HostId is left out of the hash, so keys that differ only by host fall into the same
        /// bucket and are told apart by Equals.
        /// </summary>
        public int GetHashCode(VariableCacheKey obj)
        {
            return HashCode.Combine(obj.VarId, obj.Index, obj.Slot, obj.StringIndex);
        }
    }

    /// <summary>
    /// The subscription is made once, here; without a pub/sub repository no pruning ever happens
    /// and entries stay until the process ends.
    /// </summary>
    public VariableCache(IDeviceProfileRepository deviceProfileRepository, RedisPubSubRepository? redisPubSubRepository)
    {
        _deviceProfileRepository = deviceProfileRepository;

        // может быть null при запуске optimize-redis
        if (redisPubSubRepository != null)
            redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated, OnDeviceModelDatabaseUpdated);
    }

    public void AddOrUpdate(
        int varId, string varType, ReceivedData data, DateTime timestamp, ReceivedData deltaData, int hostId,
        int? index = null, int? slot = null, string? stringIndex = null)
    {
        VariableCacheKey key = new(varId, index, slot, stringIndex, hostId);
        // Built once outside the delegates, so the add and update paths store the same object and
        // the last writer wins; the previous value is discarded.
        PrevVariable newItem = new(data.Value, varType, timestamp, deltaData);

        _cache.AddOrUpdate(key, 
            // add
            cacheKey => newItem,
            // update
            (cacheKey, prevVar) => newItem);
    }


    public PrevVariable? Get(int varId, int hostId, int? index = null, int? slot = null, string? stringIndex = null)
    {
        VariableCacheKey key = new(varId, index, slot, stringIndex, hostId);
        // A missing key leaves prevVar null, and that null is what the caller receives.
        _cache.TryGetValue(key, out var prevVar);
        return prevVar;
    }

    /// <summary>
    /// Когда обновилась модель устройства, нужно удалить все кэшированные переменные, для которых эта модель была использована.
    /// </summary>
    private void OnDeviceModelDatabaseUpdated(string obj)
    {
        if (_deviceProfileRepository != null)
        {
            // Takes a snapshot of the distinct variable ids at this moment; entries added while
            // pruning runs are not considered.
            HashSet<int> varIds = _cache.Keys.Select(x => x.VarId).ToHashSet();
            // Blocks the subscription callback until the repository answers.
            var varEntities = _deviceProfileRepository.GetApiVariableByIds(varIds).ConfigureAwait(false).GetAwaiter().GetResult();
            var existVarIds = varEntities.Select(x => x.Id).ToHashSet();

            foreach (var varId in varIds)
            {
                // For example, if the cache holds ids {3, 7} and the repository returns only 7,
                // every key for variable 3 is removed, whatever its host, index or slot.
                if (!existVarIds.Contains(varId))
                {
                    // The matching keys are copied to a list first, so removal does not run while
                    // the key query is still being evaluated.
                    var keys = _cache.Keys.Where(variableCacheKey => variableCacheKey.VarId == varId).ToList();
                    foreach (var key in keys)
                    {
                        _cache.TryRemove(key, out _);
                    }
                }
            }
        }
    }
}
