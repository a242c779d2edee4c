using System.Collections.Concurrent;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using LazyCache;
using Nito.AsyncEx;

namespace Vallalin.Dal.Repositories.DeviceModel;

/// <summary>
/// Reads go through the cache under a reader lock; every write and every invalidation message
/// clears all cached keys under the writer lock.
/// </summary>
public class DeviceModelRepositoryCached : RepositoryCached, IDeviceModelRepository
{
    private readonly DeviceModelRepository _repository;
    private readonly IAppCache _cache;
    private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();
    private readonly ConcurrentDictionary<string, string> _cacheKeys = new();

    public DeviceModelRepositoryCached(DeviceModelRepository repository, IAppCache cache)
    {
        _repository = repository;
        _cache = cache;
    }

    public override IEnumerable<string> InvalidationChannels => new[]
    {
        CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated,
        CacheInvalidationRedisChannels.BackupRestore
    };

    public override void ClearCache(string ignored)
    {
        using (_asyncReaderWriterLock.WriterLock())
        {
            ClearCacheInternal();
        }
    }

    /// <summary>
    /// Each id has its own key, and all of them are cleared together on any write.
    /// </summary>
    public Task<DeviceModelEntity> FindOne(long id) => Cached($"{nameof(FindOne)}_{id}", () => _repository.FindOne(id));

    public Task<string> GetModelJson(long modelId) => Cached($"{nameof(GetModelJson)}_{modelId}", () => _repository.GetModelJson(modelId));

    public Task<IEnumerable<DeviceModelEntity>> GetAllAsync() => Cached(nameof(GetAllAsync), () => _repository.GetAllAsync());

    public Task<bool> HasSoftware() => Cached(nameof(HasSoftware), () => _repository.HasSoftware());

    /// <summary>
    /// Not cached: the largest id is always read from the repository.
    /// </summary>
    public Task<long> GetMaxIdAsync() => _repository.GetMaxIdAsync();

    public async Task UpdateModel(DeviceModelEntity model)
    {
        // The write and the clear happen under one writer lock, so no reader can cache data from
        // before the write.
        using (await _asyncReaderWriterLock.WriterLockAsync())
        {
            await _repository.UpdateModel(model);
            ClearCacheInternal();
        }
    }

    public async Task DeleteAll()
    {
        using (await _asyncReaderWriterLock.WriterLockAsync())
        {
            await _repository.DeleteAll();
            ClearCacheInternal();
        }
    }

    private async Task<T> Cached<T>(string key, Func<Task<T>> factory)
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync())
        {
            // The key is recorded before the value is cached, so ClearCacheInternal always finds
            // it.
            _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
            // Entries also expire after DbCacheTimeOut.Value even without a write.
            return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
        }
    }

    private void ClearCacheInternal()
    {
        foreach (var cacheKey in _cacheKeys)
        {
            _cache.Remove(cacheKey.Key);
        }

        _cacheKeys.Clear();
    }
}
