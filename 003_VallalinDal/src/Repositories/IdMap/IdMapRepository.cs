/*
 * Maps a numeric id paired with a type id to a global unique id string and back, in a database
 * table, with a caching decorator on top. IdMapRepository does the database work with one session
 * per call. IdMapRepositoryCached keeps results in an IAppCache, records every key it creates so
 * it can evict them later, and uses a reader/writer lock so that cache reads never overlap a write
 * and its eviction. Writes through the decorator evict only the keys a change can affect, while
 * DeleteAll and ClearCache drop all of them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using LazyCache;
using Nito.AsyncEx;
using NHibernate;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.IdMap;

public class IdMapRepository : IIdMapRepository
{
    private readonly DbContext _context;

    public IdMapRepository(DbContext context)
    {
        _context = context;
    }

    public async Task<IdMapEntity> GetAsync(long numericId, int typeId)
    {
        using (var session = _context.OpenSession())
        {
            // Both the numeric id and the type id must match, because the same numeric id can
            // appear under different type ids.
            var result = await session.Query<IdMapEntity>().FirstOrDefaultAsync(x => x.NumericId == numericId && x.TypeId == typeId);
            return result;
        }
    }

    public async Task<IdMapEntity> GetAsync(string globalUniqueId)
    {
        using (var session = _context.OpenSession())
        {
            var result = await session.Query<IdMapEntity>().FirstOrDefaultAsync(x => x.GlobalUniqueId == globalUniqueId);
            return result;
        }
    }

    public async Task<long> GetMaxNumericIdAsync(int typeId)
    {
        using (var session = _context.OpenSession())
        {
            // The cast to long? makes an empty set give null instead of throwing, so a type id
            // with no rows gives 0.
            var max = await session.Query<IdMapEntity>().Where(x => x.TypeId == typeId).MaxAsync(x => (long?)x.NumericId).ConfigureAwait(false);
            var result = max.GetValueOrDefault();
            return result;
        }
    }

    public async Task DeleteAll()
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                var idmaps = await session.Query<IdMapEntity>().ToListAsync().ConfigureAwait(false);
                foreach (var idmap in idmaps)
                {
                    // Rows are loaded and deleted one at a time within a single transaction, so
                    // either all are removed or none are.
                    await session.DeleteAsync(idmap).ConfigureAwait(false);
                }

                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task AddAsync(long numericId, int typeId, string globalUniqueId)
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                await session.SaveAsync(new IdMapEntity { NumericId = numericId, TypeId = typeId, GlobalUniqueId = globalUniqueId }).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task DeleteAsync(long numericId, int typeId)
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // When no row matches, the transaction is disposed without a commit and nothing
                // changes.
                var entity = await session.Query<IdMapEntity>().FirstOrDefaultAsync(x => x.NumericId == numericId && x.TypeId == typeId).ConfigureAwait(false);
                if (entity != null)
                {
                    await session.DeleteAsync(entity);
                    await transaction.CommitAsync();
                }
            }
        }
    }

    public async Task Cleanup()
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // Each statement removes mappings of one type id whose numeric id is no longer in
                // its table: 4 against api_variable, 3 against api_object_block, 2 against
                // device_profile and 1 against device_model. All four run in one transaction.
                var query = session.CreateSQLQuery(@"DELETE FROM id_map WHERE type_id=4 AND numeric_id NOT IN (SELECT id FROM api_variable)");
                await query.ExecuteUpdateAsync().ConfigureAwait(false);

                query = session.CreateSQLQuery(@"DELETE FROM id_map WHERE type_id=3 AND numeric_id NOT IN (SELECT id FROM api_object_block)");
                await query.ExecuteUpdateAsync().ConfigureAwait(false);

                query = session.CreateSQLQuery(@"DELETE FROM id_map WHERE type_id=2 AND numeric_id NOT IN (SELECT id FROM device_profile)");
                await query.ExecuteUpdateAsync().ConfigureAwait(false);

                query = session.CreateSQLQuery(@"DELETE FROM id_map WHERE type_id=1 AND numeric_id NOT IN (SELECT id FROM device_model)");
                await query.ExecuteUpdateAsync().ConfigureAwait(false);
                
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
    }
}

internal class IdMapRepositoryCached : RepositoryCached, IIdMapRepository
{
    private readonly IdMapRepository _repository;
    private readonly IAppCache _cache;
    /// <summary>
    /// Holds every cache key this instance has created; IAppCache is not enumerated, so this
    /// dictionary is what lets keys be found and evicted.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _cacheKeys = new ConcurrentDictionary<string, string>();
    /// <summary>
    /// Reads share the lock while writes take it alone, so a read cannot put a stale value back
    /// into the cache between a write and its eviction.
    /// </summary>
    private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new AsyncReaderWriterLock();

    public IdMapRepositoryCached(IdMapRepository repository, IAppCache cache)
    {
        _repository = repository;
        _cache = cache;
    }

    /// <summary>
    /// ClearCache ignores its argument, so a message on this channel empties every tracked key.
    /// </summary>
    public override IEnumerable<string> InvalidationChannels => new string[] { CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated };

    public async Task<IdMapEntity> GetAsync(long numericId, int typeId)
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false))
        {
            // For example, numericId 42 with typeId 1 gives the key "GetAsync_42_1".
            var cacheKey = $"{nameof(GetAsync)}_{numericId}_{typeId}";
            // Records the key before the lookup so a later write can find and evict it; an
            // existing entry is kept unchanged.
            _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
            return await _cache.GetOrAddAsync(cacheKey, () => _repository.GetAsync(numericId, typeId), DbCacheTimeOut.Value).ConfigureAwait(false);
        }
    }

    public async Task<IdMapEntity> GetAsync(string globalUniqueId)
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false))
        {
            var cacheKey = $"{nameof(GetAsync)}_{globalUniqueId}";
            _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
            return await _cache.GetOrAddAsync(cacheKey, () => _repository.GetAsync(globalUniqueId), DbCacheTimeOut.Value).ConfigureAwait(false);
        }
    }

    public async Task<long> GetMaxNumericIdAsync(int typeId)
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false))
        {
            var cacheKey = $"{nameof(GetMaxNumericIdAsync)}_{typeId}";
            _cacheKeys.AddOrUpdate(cacheKey, cacheKey, (k, v) => v);
            return await _cache.GetOrAddAsync(cacheKey, () => _repository.GetMaxNumericIdAsync(typeId), DbCacheTimeOut.Value).ConfigureAwait(false);
        }
    }

    public async Task DeleteAll()
    {
        // Both the cache clear and the database delete run under the writer lock, so no reader can
        // cache rows that are about to be removed.
        using (await _asyncReaderWriterLock.WriterLockAsync())
        {
            ClearCacheInternal();
            await _repository.DeleteAll();
        }
    }

    public async Task AddAsync(long numericId, int typeId, string globalUniqueId)
    {
        using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
        {
            await _repository.AddAsync(numericId, typeId, globalUniqueId).ConfigureAwait(false);
            // Evicts the numeric-id lookup, the lookup by this global unique id and the max id for
            // this type id, because a new row can change all three. Removing entries while
            // enumerating is allowed because the collection is a ConcurrentDictionary.
            foreach (var kvp in _cacheKeys.Where(x => x.Key.Contains($"{numericId}_{typeId}") ||
                                                      x.Key.Contains(globalUniqueId) ||
                                                      x.Key.Contains($"{nameof(GetMaxNumericIdAsync)}_{typeId}")))
            {
                _cache.Remove(kvp.Key);
                _cacheKeys.Remove(kvp.Key, out _);
            }
        }
    }

    public async Task DeleteAsync(long numericId, int typeId)
    {
        // The entity is fetched before the writer lock is taken, because GetAsync takes the reader
        // lock and the lock cannot be entered again while it is held for writing. The entity
        // supplies the global unique id whose cached entry must also be evicted.
        var entity = await GetAsync(numericId, typeId).ConfigureAwait(false);

        using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
        {
            await _repository.DeleteAsync(numericId, typeId).ConfigureAwait(false);
            foreach (var kvp in _cacheKeys.Where(x => x.Key.Contains($"{numericId}_{typeId}") ||
                                                      (entity != null && x.Key.Contains(entity.GlobalUniqueId)) ||
                                                      x.Key.Contains($"{nameof(GetMaxNumericIdAsync)}_{typeId}")))
            {
                _cache.Remove(kvp.Key);
                _cacheKeys.Remove(kvp.Key, out _);
            }
        }
    }

    public override void ClearCache(string ignored)
    {
        // Uses the blocking form of the lock because this override returns void and cannot await.
        using (_asyncReaderWriterLock.WriterLock())
        {
            ClearCacheInternal();
        }
    }

    /// <summary>
    /// Callers must hold the writer lock; this method does not take it itself.
    /// </summary>
    private void ClearCacheInternal()
    {
        foreach (var kvp in _cacheKeys)
        {
            _cache.Remove(kvp.Key);
        }

        _cacheKeys.Clear();
    }
}
