/*
 * Wraps SensorRangeRepository with a LazyCache layer. Reads go through GetOrAddAsync under a
 * shared reader lock and record their keys. Writes and invalidation take the writer lock, make the
 * change, and then remove every recorded key. A clear waits for running reads and reads wait for a
 * running write, so a cache fill cannot interleave with the clear that follows a write.
 */
using System.Collections.Concurrent;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using LazyCache;
using Nito.AsyncEx;

namespace Vallalin.Dal.Repositories.SensorRange;

public class SensorRangeRepositoryCached: RepositoryCached, ISensorRangeRepository
{
    private readonly SensorRangeRepository _repository;
    private readonly IAppCache _cache;
    private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();
    /// <summary>
    /// Records every key this class has put into the cache, so ClearCacheInternal can remove
    /// exactly those keys. Only the keys matter, because each value is just the key again.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _cacheKeys = new();

    public SensorRangeRepositoryCached(SensorRangeRepository repository, IAppCache cache)
    {
        _repository = repository;
        _cache = cache;
    }
    
    public override IEnumerable<string> InvalidationChannels => new[]
    {
        CacheInvalidationRedisChannels.HostMaintenance,
        CacheInvalidationRedisChannels.BackupRestore,
        CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated
    };

    /// <summary>
    /// The argument is not used, and every call clears all tracked keys.
    /// </summary>
    public override void ClearCache(string ignored)
    {
        using (_asyncReaderWriterLock.WriterLock())
        {
            ClearCacheInternal();
        }
    }

    public async Task<IList<SensorRangeEntity>> GetAll()
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync())
        {
            Func<Task<IList<SensorRangeEntity>>> factory = () => _repository.GetAll();
            var key = nameof(GetAll);
            // The update function returns the existing value, so this acts as an add-if-absent.
            _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
            return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
        }
    }

    public async Task DeleteAllByHostId(int hostId)
    {
        using (await _asyncReaderWriterLock.WriterLockAsync())
        {
            await _repository.DeleteAllByHostId(hostId);
            ClearCacheInternal();
        }
    }

    public async Task<SensorRangeEntity> Get(int id)
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync())
        {
            Func<Task<SensorRangeEntity>> factory = () => _repository.Get(id);
            // The key includes the id, so Get(7) is cached as "Get_7", apart from the other ids.
            var key = $"{nameof(Get)}_{id}";
            _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
            return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
        }
    }

    public async Task<IList<SensorRangeEntity>> FindAllByHostId(int hostId)
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync())
        {
            Func<Task<IList<SensorRangeEntity>>> factory = () => _repository.FindAllByHostId(hostId);
            var key = $"{nameof(FindAllByHostId)}_{hostId}";
            _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
            return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
        }
    }

    public async Task Save(SensorRangeEntity range)
    {
        using (await _asyncReaderWriterLock.WriterLockAsync())
        {
            await _repository.Save(range);
            // The cache is cleared after the repository write while the writer lock is still held,
            // so no reader can refill a key with data from before the write.
            ClearCacheInternal();
        }
    }

    public async Task Save(IEnumerable<SensorRangeEntity> ranges)
    {
        using (await _asyncReaderWriterLock.WriterLockAsync())
        {
            await _repository.Save(ranges);
            ClearCacheInternal();
        }
    }

    /// <summary>
    /// Removes the entries one key at a time and then empties the tracker. Every caller holds the
    /// writer lock while this runs.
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
