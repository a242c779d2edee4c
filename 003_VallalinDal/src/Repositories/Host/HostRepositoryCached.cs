/*
 * Wraps HostRepository so that reads are served from an IAppCache. Each cache key is built from
 * the method name and its arguments, and every key used is recorded in _cacheKeys. Reads hold the
 * shared side of an async reader-writer lock while they look up or fill an entry. Every write
 * takes the exclusive side, calls the repository, and then drops all recorded entries through
 * ClearCacheInternal. ClearCache does the same drop on request. GetLicFreeModulesFromLicChassis
 * and GetChildren go straight to the repository without caching or locking.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Vallalin.Common.Extensions;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using static Vallalin.Dal.Telemetry.Tracing;
using LazyCache;
using Nito.AsyncEx;
using Telemetry.Api;

namespace Vallalin.Dal.Repositories.Host;

public class HostRepositoryCached : RepositoryCached,IHostRepository
{
    private readonly HostRepository _repository;
    private readonly IAppCache _cache;
    /// <summary>
    /// Used as a set of every key this instance has put in the cache; each value is just the key
    /// again. It is concurrent because many readers hold the shared lock at once and record keys in
    /// parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _cacheKeys = new ConcurrentDictionary<string, string>();
    /// <summary>
    /// Readers share this lock, while writers hold it alone. While a writer holds it, no read can
    /// refill an entry between the database change and the cache clear that follows. Both the
    /// blocking and the awaitable forms are used on this one instance.
    /// </summary>
    private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new AsyncReaderWriterLock();

    public HostRepositoryCached(HostRepository repository, IAppCache cache)
    {
        _repository = repository;
        _cache = cache;
    }

    /// <summary>
    /// Builds a new two-element array on every read.
    /// </summary>
    public override IEnumerable<string> InvalidationChannels
    {
        get
        {
            return new string[] { CacheInvalidationRedisChannels.HostMaintenance, CacheInvalidationRedisChannels.BackupRestore };
        }
    }

    /// <summary>
    /// The argument is never read, so every call drops all recorded entries. WriterLock blocks the
    /// calling thread until current readers release.
    /// </summary>
    public override void ClearCache(string ignored)
    {
        using (_asyncReaderWriterLock.WriterLock())
        {
            ClearCacheInternal();
        }
    }

    public async Task<IList<HostEntity>> GetAll()
    {
        using (await _asyncReaderWriterLock.ReaderLockAsync())
        {
            // The factory runs only when the key is absent from the cache. Otherwise the cached
            // list is returned and the database is not queried.
            Func<Task<IList<HostEntity>>> factory = () => _repository.GetAll();
            string key = nameof(GetAll);
            // The update delegate returns the existing value, so a key already present stays as it
            // is. The call only makes sure the key is recorded for later clearing.
            _cacheKeys.AddOrUpdate(key, key, (k,v)=>v);
            IList<HostEntity> res = await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
            return res;
        }
    }

     /// <summary>
        /// Get All Hosts (It's Work slow and not strongly recommended to use it on hosts pages)
        /// </summary>
        /// <returns></returns>
        public IList<HostEntity> GetAllSync()
        {
            // The blocking form of the reader lock waits on the thread while a writer holds the
            // lock.
            using (_asyncReaderWriterLock.ReaderLock())
            {
                Func<IList<HostEntity>> factory = () => _repository.GetAllSync();
                // This key differs from GetAll's, so the synchronous and asynchronous variants
                // keep separate cached lists that are filled independently.
                string key = nameof(GetAllSync);
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                IList<HostEntity> res = _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }

        }

        public IList<HostEntity> GetAllRequireLicense()
        {
            using (_asyncReaderWriterLock.ReaderLock())
            {
                Func<IList<HostEntity>> factory = () => _repository.GetAllRequireLicense();
                // The key is separate from GetAllRequireLicenseAsync, so the two forms are cached
                // as two entries.
                string key = nameof(GetAllRequireLicense);
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                IList<HostEntity> res = _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }

        }

        /// <summary>
        /// Get All Hosts (It's Work slow and not strongly recommended to use it on hosts pages)
        /// </summary>
        /// <returns></returns>
        public async Task<IList<HostEntity>> GetAllRequireLicenseAsync()
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetAllRequireLicenseAsync();
                string key = nameof(GetAllRequireLicenseAsync);
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                // GetOrAdd with a task-returning factory stores the Task itself under the key.
                // Later callers await that same stored task and get its list.
                IList<HostEntity> res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }

        }

        /// <summary>
        /// Get Host for Collector (It's Work slow and not strongly recommended to use it on hosts pages)
        /// </summary>
        /// <returns></returns>
        public async Task<IList<HostEntity>> GetHostsForCollector()
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetHostsForCollector();
                string key = nameof(GetHostsForCollector);
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                IList<HostEntity> res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }

        /// <summary>
        /// Get Host by Guid
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<HostEntity> GetHostByGuid(Guid guid)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<HostEntity>> factory = () => _repository.GetHostByGuid(guid);
                // The key is the prefix plus the guid's default text; for example,
                // "GetHostByGuid_" is followed by the hyphenated 36-character form.
                string key = $"{nameof(GetHostByGuid)}_{guid}";
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                HostEntity res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }

        /// <summary>
        /// Get Host By SN
        /// </summary>
        /// <param name="serNum"></param>
        /// <returns></returns>
        public async Task<IList<HostEntity>> GetBySerialNum(string serNum)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetBySerialNum(serNum);
                // For serNum "ABC" the key is "GetBySerialNum_ABC". A null serNum interpolates as
                // empty, giving "GetBySerialNum_".
                string key = $"{nameof(GetBySerialNum)}_{serNum}";
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                IList<HostEntity> res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }

        /// <summary>
        /// Get among the list of returned
        ///   hosts the host with a specified MAC
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public async Task<IList<HostEntity>> GetByMac(string mac)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetByMac(mac);
                // GetByMac and GetByMac2 use different prefixes, so one string passed to both is
                // stored as two entries, one per repository query.
                string key = $"{nameof(GetByMac)}_{mac}";
                _cacheKeys.AddOrUpdate(key, key, (k,v)=>v);
                IList<HostEntity> res = await _cache.GetOrAdd(key,factory,DbCacheTimeOut.Value);
                return res;
            }
        }

        /// <summary>
        /// Get by mac having ":" in it
        /// </summary>
        /// <param name="mac2"></param>
        /// <returns></returns>
        public async Task<IList<HostEntity>> GetByMac2(string mac2)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetByMac2(mac2);
                string key = $"{nameof(GetByMac2)}_{mac2}";
                _cacheKeys.AddOrUpdate(key, key,(k,v)=>v);
                IList<HostEntity> res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }

        /// <summary>
        /// Save the supplied host entity to the database.
        /// </summary>
        /// <param name="host"></param>
        /// <returns>Host successfully saved</returns>
        public async Task Save(HostEntity host)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // The database write finishes before the cache is cleared, and the exclusive lock
                // keeps readers out across both steps. The first read after release therefore goes
                // to the database. If the save throws, the clear is skipped, and the using block
                // still releases the lock.
                await _repository.Save(host);
                ClearCacheInternal();
            }
        }

        /// <summary>
        /// Save or update the supplied host entity to the database
        ///without change management password.
        /// </summary>
        /// <param name="host"></param>
        /// <returns>Host successfully saved</returns>
        public async Task SaveSafe(HostEntity host)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // Same write-then-clear order as Save, but the write goes through the repository's
                // SaveSafe.
                await _repository.SaveSafe(host);
                ClearCacheInternal();
            }
        }

        public void Save(IList<HostEntity> hosts)
        {
            // This overload blocks the thread while it waits for the exclusive lock.
            using (_asyncReaderWriterLock.WriterLock())
            {
                _repository.Save(hosts);
                ClearCacheInternal();
            }
        }

        /// <summary>
        /// Get host by its id
        /// </summary>
        /// <param name="hostId">Host identifier</param>
        /// <returns>
        /// The task result contains the <see cref="HostEntity"/>
        /// </returns>
        public async Task<HostEntity> FindOne(int hostId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<HostEntity>> factory = () => _repository.FindOne(hostId);
                // For hostId 42 the key is "FindOne_42". FindOneWithWarranty uses its own prefix,
                // so one host id can sit in two entries built by different repository calls.
                string key = $"{nameof(FindOne)}_{hostId}";
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                HostEntity hostEntity = await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
                return hostEntity;
            }
        }

        /// <summary>
        /// Get host by its id and renew warranty fields
        /// </summary>
        /// <param name="hostId">Host identifier</param>
        /// <returns>
        /// The task result contains the <see cref="HostEntity"/>
        /// </returns>
        public async Task<HostEntity> FindOneWithWarranty(int hostId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<HostEntity>> factory = () => _repository.FindOneWithWarranty(hostId);
                // For hostId 42 the key is "FindOneWithWarranty_42", separate from FindOne's entry
                // for the same id.
                string key = $"{nameof(FindOneWithWarranty)}_{hostId}";
                _cacheKeys.AddOrUpdate(key, key,(k,v)=>v);
                HostEntity hostEntity = await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
                return hostEntity;
            }
        }

        /// <summary>
        /// Find hosts
        /// </summary>
        /// <returns>
        /// The task result contains the <see cref="List{T}"/> of <see cref="HostEntity"/>
        /// </returns>
        public async Task<IList<HostEntity>> Find(ISet<int> hostsIds)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.Find(hostsIds);
                // For the set {3, 7} the key is "Find_3,7", in the set's enumeration order. An
                // empty set maps to "Find_empty".
                string key = hostsIds.Count != 0 ? nameof(Find) + "_" + String.Join(',', hostsIds) : nameof(Find) + "_empty";
                _cacheKeys.AddOrUpdate(key, key, (k,v)=>v);
                IList<HostEntity> res = await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }
        
        /// <summary>
        /// Find hosts or all if empty
        /// </summary>
        /// <returns>
        /// The task result contains the <see cref="List{T}"/> of <see cref="HostEntity"/>
        /// </returns>
        public async Task<IList<HostEntity>> FindOrAll(ISet<int> hostsIds)
        {
            // The activity covers the whole method, including the wait for the reader lock and any
            // repository call, and it ends when the method returns.
            using var activity = Vallalin.Dal.Telemetry.Tracing.Activity.Source
                .StartActivity(this, nameof(FindOrAll), ActivityKind.Internal);
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.FindOrAll(hostsIds);
                // An empty set maps to "FindOrAll_empty". The prefix keeps these entries apart
                // from Find's for the same ids.
                string key = hostsIds.Count != 0 ? nameof(FindOrAll) + "_" + String.Join(',', hostsIds) : nameof(FindOrAll) + "_empty";
                _cacheKeys.AddOrUpdate(key, key, (k,v)=>v);
                IList<HostEntity> res = await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }
        /// <summary>
        /// Return all not deleted hosts of integration by specified integration id
        /// </summary>
        /// <param name="integrationId">Integration id</param>
        /// <returns></returns>
        public async Task<IList<HostEntity>> GetAllByIntegrationAccountId(int integrationId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetAllByIntegrationAccountId(integrationId);
                // No separator is placed before the id, so integrationId 12 gives
                // "GetAllByIntegrationAccountId12".
                string key = nameof(GetAllByIntegrationAccountId) + integrationId;
                _cacheKeys.AddOrUpdate(key, key,(k,v)=>v);
                IList<HostEntity> res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }
/// <summary>
/// Get host type by name
/// </summary>
/// <param name="hostTypeName"></param>
/// <returns></returns>
        public async Task<HostTypeEntity> GetHostTypeByName(string hostTypeName)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<HostTypeEntity>> factory = () => _repository.GetHostTypeByName(hostTypeName);
                // For "Server" the key is "GetHostTypeByNameServer". This caches a host type
                // rather than hosts, yet any host write clears it too, since clearing drops every
                // recorded key.
                string key = nameof(GetHostTypeByName) + hostTypeName;
                _cacheKeys.AddOrUpdate(key, key,(k,v)=>v);
                HostTypeEntity res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }
        public async Task<IList<HostEntity>> SaveAsync(IList<HostEntity> hosts, bool encryptManagementPassword = false)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // The encryption flag passes through unchanged. The repository's returned list is
                // handed back only after the cache is cleared.
                IList<HostEntity> res = await _repository.SaveAsync(hosts, encryptManagementPassword);
                ClearCacheInternal();
                return res;
            }
        }

        public async Task<HostEntity> MarkAsDeleted(int hostId)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // Clearing also drops any cached GetDeleted result, so the next call to it reads
                // the database again.
                HostEntity deleted = await _repository.MarkAsDeleted(hostId);
                ClearCacheInternal();
                return deleted;
            }
        }

        public async Task<HostEntity> Delete(int hostId)
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                HostEntity deleted = await _repository.Delete(hostId);
                ClearCacheInternal();
                return deleted;
            }
            
        }

        public async Task<IList<HostEntity>> DeleteAll()
        {
            using (await _asyncReaderWriterLock.WriterLockAsync())
            {
                // ConfigureAwait(false) lets the clear run on a pool thread while the exclusive
                // lock is still held by this method.
                IList<HostEntity> result = await _repository.DeleteAll().ConfigureAwait(false);
                ClearCacheInternal();
                return result;
            }
        }

        /// <summary>
        /// Get among the list of returned
        ///   hosts the host with a specified IP
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public async Task<IList<HostEntity>> GetByIp(string ip)
        {
            using (
                await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetByIp(ip);
                string key = $"{nameof(GetByIp)}_{ip}";
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                IList<HostEntity> res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }

        public async Task<IList<HostEntity>> GetAllRequireWarrantySynchronizationAsync(DateTime beforeUtc, bool force = false)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetAllRequireWarrantySynchronizationAsync(beforeUtc, force);
                // With force true, the key looks like
                // "GetAllRequireWarrantySynchronizationAsync/638000000000000000_True". Any change
                // in beforeUtc, even by one tick, creates a new entry.
                string key = $"{nameof(GetAllRequireWarrantySynchronizationAsync)}" + $"/{beforeUtc.Ticks}" + $"_{force}";
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                IList<HostEntity> res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }

        /// <summary>
        /// Get free jbods 
        /// </summary>
        /// <param name="jbodModels"></param>
        /// <returns></returns>
        public async Task<IList<HostEntity>> GetFreeJbods(ISet<string> jbodModels)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetFreeJbods(jbodModels);
                // For {"A", "B"} the key is "GetFreeJbodsA,B", with no separator after the prefix.
                // An empty set gives just "GetFreeJbods".
                string key = nameof(GetFreeJbods) + String.Join(',',jbodModels);
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                IList<HostEntity> res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }

        

       

   
        public async Task<IList<HostEntity>> GetChildrenAsync(int hostId)
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetChildrenAsync(hostId);
                // For hostId 5 the key is "GetChildrenAsync_5".
                string key = nameof(GetChildrenAsync) + $"_{hostId}";
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                IList<HostEntity> res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }

        /// <summary>
        /// Get deleted hosts
        /// </summary>
        /// <returns></returns>
        public async Task<IList<HostEntity>> GetDeleted()
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<IList<HostEntity>>> factory = () => _repository.GetDeleted();
                string key = nameof(GetDeleted);
                _cacheKeys.AddOrUpdate(key,key,(k,v)=>v);
                IList<HostEntity> res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }

        /// <summary>
        /// GetLicFreeModulesFromLicChassis
        /// </summary>
        /// <returns></returns>
        public IList<HostEntity> GetLicFreeModulesFromLicChassis()
        {
            // Takes no lock and uses no cache, so every call queries the repository, even while a
            // writer holds the lock.
            return _repository.GetLicFreeModulesFromLicChassis();
        }

        /// <summary>
        /// Get children hosts of host with passed ID
        /// </summary>
        /// <param name="hostId">ID of host для которого нужно найти детей</param>
        /// <returns>Список хостов для указанного хоста</returns>
        public IList<HostEntity> GetChildren(int hostId)
        {
            // Unlike GetChildrenAsync, this is never cached. Between invalidations the two can
            // return different data for the same host.
            return _repository.GetChildren(hostId);
        }

        /// <summary>
        /// Get hosts which required license for monitoring
        /// </summary>
        public async Task<int> GetAllRequireLicenseInMonitoringCount()
        {
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                Func<Task<int>> factory = () => _repository.GetAllRequireLicenseInMonitoringCount();
                string key = nameof(GetAllRequireLicenseInMonitoringCount);
                _cacheKeys.AddOrUpdate(key, key, (k, v) => v);
                // The stored value is the Task of the count, so later callers reuse the first
                // computed count until the entry expires or is cleared.
                int res = await _cache.GetOrAdd(key, factory, DbCacheTimeOut.Value);
                return res;
            }
        }

        public async Task UpdateHostParametersSafe(int hostId, HostParametersUpdateInfo hostParametersUpdateInfo)
        {
            // ConfigureAwait(false) on both the lock and the write means the clear may run on a
            // pool thread while the lock is still held.
            using (await _asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false))
            {
                await _repository.UpdateHostParametersSafe(hostId, hostParametersUpdateInfo).ConfigureAwait(false);
                ClearCacheInternal();
            }
        }
        private void ClearCacheInternal()
        {

            // Every caller holds the exclusive lock, so no reader adds keys during this loop. Only
            // keys recorded by this instance are removed; other entries in the shared IAppCache
            // are left alone.
            foreach (KeyValuePair<string,string> pair in _cacheKeys)
            {
                _cache.Remove(pair.Key);
            }
            // The key set is emptied only after every recorded entry has been removed, so the next
            // reads start recording afresh.
            _cacheKeys.Clear();
        }
}
