/*
 * Caches four kinds of NetApp results from another INetAppRunner: system info, drive info, event
 * lists and arbitrary commands. Each kind has its own cache, key dictionary and reader/writer
 * lock, so requests of one kind never wait on the clear of another kind. Request methods build a
 * key for their kind, take that kind's reader lock and record the key. They then force a fresh
 * inner call or return the cached value. ClearCacheForHost clears each kind in turn under its
 * writer lock.
 */
using System.Collections.Concurrent;
using Vallalin.Common.NetApp;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Types;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Nito.AsyncEx;

namespace Vallalin.Inventory.Tools;

public class MemoryCachingNetAppRunner : INetAppRunner
{
    private readonly INetAppRunner _master;
    /// <summary>
    /// Separate caches let SysKey and DrvKey build identical strings without system and drive
    /// results overwriting each other.
    /// </summary>
    private readonly IAppCache _systemCache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
    private readonly IAppCache _driveCache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
    private readonly IAppCache _eventCache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
    private readonly IAppCache _anyCache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
    private readonly ConcurrentDictionary<string, string> _systemCacheKeys = new();
    private readonly ConcurrentDictionary<string, string> _driveCacheKeys = new();
    private readonly ConcurrentDictionary<string, string> _eventCacheKeys = new();
    private readonly ConcurrentDictionary<string, string> _anyCacheKeys = new();
    /// <summary>
    /// Each lock guards only its matching cache and key set. Requests share the reader side; the
    /// writer side is taken only while clearing.
    /// </summary>
    private readonly AsyncReaderWriterLock _systemLock = new();
    private readonly AsyncReaderWriterLock _driveLock = new();
    private readonly AsyncReaderWriterLock _eventLock = new();
    private readonly AsyncReaderWriterLock _anyLock = new();

    public MemoryCachingNetAppRunner(INetAppRunner master) => _master = master;
    
    public async Task<StorageSystemInfo> RequestSystemAsync(HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false) {
        var key = SysKey(hostInfo.Hostname, hostInfo.NetappSystemId, hostInfo.HostId);
        using (await _systemLock.ReaderLockAsync())
        {
            // The key maps to itself. Recording it before the fetch lets a later clear find the
            // entry this call creates.
            _systemCacheKeys.AddOrUpdate(key, key, (k, v) => key);

            if (ignoreCache)
            {
                var result = await _master.RequestSystemAsync(hostInfo, true, extendedLogging);
                // This overwrites any existing entry, so later cached reads receive the forced
                // result.
                _systemCache.Add(key, result);
                return result;
            }

            // Without ignoreCache the inner runner is called only when the key is missing, and
            // concurrent callers with that key share one call.
            return await _systemCache.GetOrAddAsync(key, () => _master.RequestSystemAsync(hostInfo, false, extendedLogging), DateTimeOffset.MaxValue);   
        }
    }
    
    public async Task<SystemDrivesInfo> RequestDrivesAsync(HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false) {
        var key = DrvKey(hostInfo.Hostname, hostInfo.NetappSystemId, hostInfo.HostId);
        using (await _driveLock.ReaderLockAsync())
        {
            _driveCacheKeys.AddOrUpdate(key, key, (k, v) => key);

            if (ignoreCache)
            {
                var result = await _master.RequestDrivesAsync(hostInfo, true, extendedLogging);
                _driveCache.Add(key, result);
                return result;
            }
            
            return await _driveCache.GetOrAddAsync(key, () => _master.RequestDrivesAsync(hostInfo, false, extendedLogging), DateTimeOffset.MaxValue);    
        }
    }

    public async Task<List<NetappEventInfo>> RequestEventsAsync(HostInfo hostInfo, bool ignoreCache, int lastEvent = 0, bool extendedLogging = false) {
        // lastEvent is part of the key, so each starting event number gets its own cached list;
        // calls with 0 and with 100 fetch separately.
        var key = EvKey(hostInfo.Hostname, hostInfo.NetappSystemId, lastEvent, hostInfo.HostId);
        using (await _eventLock.ReaderLockAsync())
        {
            _eventCacheKeys.AddOrUpdate(key, key, (k, v) => key);

            if (ignoreCache)
            {
                var result = await _master.RequestEventsAsync(hostInfo, false, lastEvent, extendedLogging);
                _eventCache.Add(key, result);
                return result;
            }
            
            return await _eventCache.GetOrAddAsync(key, () => _master.RequestEventsAsync(hostInfo, false, lastEvent, extendedLogging), DateTimeOffset.MaxValue);
        }
    }
    
    public async Task<AnyInfo> RequestAny(HostInfo hostInfo, string anyCommand, bool ignoreCache, bool extendedLogging = false) {
        // The command text goes into the key unchanged, so commands that differ only in spacing
        // get separate entries.
        var key = AnyKey(hostInfo.Hostname, hostInfo.NetappSystemId, anyCommand, hostInfo.HostId);
        using (await _anyLock.ReaderLockAsync())
        {
            _anyCacheKeys.AddOrUpdate(key, key, (k, v) => key);

            if (ignoreCache)
            {
                var result = await _master.RequestAny(hostInfo, anyCommand, true, extendedLogging);
                _anyCache.Add(key, result);
                return result;
            }
            
            return await _anyCache.GetOrAddAsync(key, () => _master.RequestAny(hostInfo, anyCommand, false, extendedLogging), DateTimeOffset.MaxValue);    
        }
    }

    public void ClearCacheForHost(string hostname)
    {
        // The kinds are cleared one after another, and each clear waits only for the running
        // requests of its own kind.
        ClearCacheForHost(_systemCache, _systemCacheKeys, _systemLock, hostname);
        ClearCacheForHost(_driveCache, _driveCacheKeys, _driveLock, hostname);
        ClearCacheForHost(_eventCache, _eventCacheKeys, _eventLock, hostname);
        ClearCacheForHost(_anyCache, _anyCacheKeys, _anyLock, hostname);
    }

    private void ClearCacheForHost(IAppCache cache, ConcurrentDictionary<string, string> keys, AsyncReaderWriterLock asyncReaderWriterLock, string hostName)
    {
        // WriterLock blocks the calling thread until every reader of this kind has left. It keeps
        // new requests of this kind waiting until the loop ends.
        using (asyncReaderWriterLock.WriterLock()) {
            foreach (var pair in keys)
            {
                // This is a substring test, so any key whose text contains hostName anywhere is
                // removed, including inside the system id or the command.
                if (pair.Key.Contains(hostName))
                {
                    cache.Remove(pair.Key);
                    keys.TryRemove(pair.Key, out _);
                }    
            }
        }
    }

    private string SysKey(string hostname, string sysId, int hostId) => $"{hostname}_{sysId}_{hostId}";
    private string DrvKey(string hostname, string sysId, int hostId) => $"{hostname}_{sysId}_{hostId}";
    /// <summary>
    /// Example: hostname "na1", system id "s1", lastEvent 100 and HostId 3 give "na1_s1_100_3".
    /// </summary>
    private string EvKey(string hostname, string sysId, int lastEvent, int hostId) => $"{hostname}_{sysId}_{lastEvent}_{hostId}";
    private string AnyKey(string hostname, string sysId, string anyCommand, int hostId) => $"{hostname}_{sysId}_{anyCommand}_{hostId}";
}
