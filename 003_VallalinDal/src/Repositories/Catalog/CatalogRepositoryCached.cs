using System.Collections.Concurrent;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using LazyCache;
using Nito.AsyncEx;

namespace Vallalin.Dal.Repositories.Catalog;

/// <summary>
/// Reads go through the cache under a reader lock; every write and every invalidation message
/// clears all cached keys under the writer lock. Hosts moving between catalogs change the cached
/// trees too, so host maintenance clears them as well.
/// </summary>
public class CatalogRepositoryCached : RepositoryCached, ICatalogRepository
{
    private readonly CatalogRepository _repository;
    private readonly IAppCache _cache;
    private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();
    private readonly ConcurrentDictionary<string, string> _cacheKeys = new();

    public CatalogRepositoryCached(CatalogRepository repository, IAppCache cache)
    {
        _repository = repository;
        _cache = cache;
    }

    /// <summary>
    /// A backup restore or host maintenance replaces data behind the cache, so both clear it like a
    /// catalog change.
    /// </summary>
    public override IEnumerable<string> InvalidationChannels => new[]
    {
        CacheInvalidationRedisChannels.CatalogChanged,
        CacheInvalidationRedisChannels.BackupRestore,
        CacheInvalidationRedisChannels.HostMaintenance
    };

    public override void ClearCache(string ignored)
    {
        // Blocks the calling thread until running reads and writes finish, so a read cannot add a
        // stale tree afterwards.
        using (_asyncReaderWriterLock.WriterLock())
        {
            ClearCacheInternal();
        }
    }

    public async Task<CatalogEntity> Get(int id)
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync())
        {
            var key = $"{nameof(Get)}_{id}";
            // The key is recorded before the value is cached, so a clear that follows always knows
            // to remove it.
            _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
            // Readers share the lock and can fill entries at the same time; entries also expire
            // after DbCacheTimeOut.Value.
            return await _cache.GetOrAddAsync(key, () => _repository.Get(id), DbCacheTimeOut.Value);
        }
    }

    public Task<CatalogEntity> Create(CatalogEntity catalog) => Write(() => _repository.Create(catalog));

    public Task<CatalogEntity> Update(CatalogEntity catalog) => Write(() => _repository.Update(catalog));

    public Task<CatalogEntity> Delete(int catalogId) => Write(() => _repository.Delete(catalogId));

    public Task DeleteAllExceptRootCatalog() => Write(async () =>
    {
        await _repository.DeleteAllExceptRootCatalog();
        return true;
    });

    public Task Save(IEnumerable<CatalogEntity> catalogs) => Write(async () =>
    {
        await _repository.Save(catalogs);
        return true;
    });

    private async Task<T> Write<T>(Func<Task<T>> write)
    {
        // The lock is held across the database write and the clear, so no read can cache the old
        // tree in between.
        using (await _asyncReaderWriterLock.WriterLockAsync())
        {
            // If the write throws, the cache is left as it was and the lock is still released.
            var result = await write();
            ClearCacheInternal();
            return result;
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
