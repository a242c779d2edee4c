/*
 * Wraps SystemEventRepository with an in-memory cache keyed by method name and arguments. Reads
 * take the shared reader lock, go through GetOrAddAsync and record their key in _cacheKeys. Every
 * write takes the exclusive writer lock, calls the repository, then removes all recorded keys. A
 * CollectorStarted notification reaches ClearCache and empties the cache the same way.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Enums.Sort;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Nito.AsyncEx;

namespace Vallalin.Dal.Repositories.SystemEvent;

internal class SystemEventRepositoryCached : RepositoryCached, ISystemEventRepository
{
    private readonly SystemEventRepository _repository;
    private readonly IAppCache _cache;
    /// <summary>
    /// Writers wait for all readers to finish, so a value fetched before a write cannot be stored
    /// after that write's clear.
    /// </summary>
    private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();
    /// <summary>
    /// Used as a set of the keys placed in _cache, since ClearCacheInternal can only remove keys it
    /// knows about.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _cacheKeys = new();

    public SystemEventRepositoryCached(SystemEventRepository repository, IAppCache cache)
    {
        _repository = repository;
        _cache = cache;
    }

    public override IEnumerable<string> InvalidationChannels => new []{ CollectorStartedNotificationChannels.CollectorStarted};

    public override void ClearCache(string ignored)
    {
        // Takes the lock synchronously because ClearCache is not async; the channel argument is
        // not used.
        using (_asyncReaderWriterLock.WriterLock())
        {
            ClearCacheInternal();
        }
    }

    public async Task<IEnumerable<SystemEventEntity>> Get(
        SystemEventsSortableColumns sortColumn,
        SortOrder sortOrder,
        int page,
        int size)
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false))
        {
            var factory = () => _repository.Get(sortColumn, sortOrder, page, size);

            // For example Get_CreateDate_Asc_0_20, so each page, size and sort combination is
            // cached separately.
            var key = $"{nameof(Get)}_{sortColumn}_{sortOrder}_{page}_{size}";
            // The update delegate returns the existing value, so this only adds a missing key.
            _cacheKeys.AddOrUpdate(key, key, (k, v) => v );
            return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value).ConfigureAwait(false);
        }
    }

    public async Task<int> GetCountOfUnReadEvents()
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false))
        {
            var factory = () => _repository.GetCountOfUnReadEvents();

            var key = $"{nameof(GetCountOfUnReadEvents)}";
            _cacheKeys.AddOrUpdate(key, key, (k, v) => v );
            return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The writer lock is needed because Read may flip the read flag and change the unread count;
    /// if the id is missing the exception skips the clear, and otherwise the cache is cleared even
    /// when nothing changed.
    /// </summary>
    public async Task<SystemEventEntity> Read(int id)
    {
        using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
        {
            var result = await _repository.Read(id).ConfigureAwait(false);
            ClearCacheInternal();
            return result;
        }
    }

    public async Task MarkAllAsRead()
    {
        using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
        {
            await _repository.MarkAllAsRead().ConfigureAwait(false);
            ClearCacheInternal();
        }
    }

    public async Task<SystemEventEntity> GetLatest(ISet<SystemEventCode> codes)
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false))
        {
            var factory = () => _repository.GetLatest(codes);

            // The key lists the code names comma-separated in the set's enumeration order.
            var key = $"{nameof(GetLatest)}_{string.Join(',', codes.Select(x => x.ToString("G")))}";
            _cacheKeys.AddOrUpdate(key, key, (k, v) => v );
            return await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value).ConfigureAwait(false);
        }
    }

    public async Task Create(SystemEventEntity entity)
    {
        using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
        {
            await _repository.Create(entity).ConfigureAwait(false);
            ClearCacheInternal();
        }
    }

    public async Task MarkAllAsUnRead()
    {
        using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
        {
            await _repository.MarkAllAsUnRead().ConfigureAwait(false);
            ClearCacheInternal();
        }
    }

    public async Task DeleteAll()
    {
        using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
        {
            await _repository.DeleteAll().ConfigureAwait(false);
            ClearCacheInternal();
        }
    }

    private void ClearCacheInternal()
    {
        // Removes only tracked keys and then forgets them; entries put in _cache by other code
        // stay.
        foreach (var keyValuePair in _cacheKeys)
        {
            _cache.Remove(keyValuePair.Key);
        }
        _cacheKeys.Clear();
    }
}
