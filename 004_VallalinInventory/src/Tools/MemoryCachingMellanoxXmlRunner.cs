/*
 * Wraps another IMellanoxXmlRunner and keeps its responses in an in-memory cache. Each response is
 * keyed by host, credentials, request item names and host id. Every ExecuteAsync call runs under a
 * shared reader lock and records its key. It then either refreshes the entry from the inner runner
 * or returns the cached one. ClearCacheForHost takes the writer lock, so it waits for running
 * calls before it drops a host's entries.
 */
using System.Collections.Concurrent;
using Vallalin.Common.Mellanox;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Types;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Nito.AsyncEx;

namespace Vallalin.Inventory.Tools;

public class MemoryCachingMellanoxXmlRunner : IMellanoxXmlRunner
{
    private readonly IMellanoxXmlRunner _master;
    private readonly IAppCache _cache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
    /// <summary>
    /// Records every key stored, each mapped to itself, because ClearCacheForHost must walk the
    /// keys to find a host's entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _keys = new();
    /// <summary>
    /// Many ExecuteAsync calls can hold the reader side at once. ClearCacheForHost's writer side
    /// excludes them, so no fetch can store a result while a clear is running.
    /// </summary>
    private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();

    public MemoryCachingMellanoxXmlRunner(IMellanoxXmlRunner master) => _master = master;

    public async Task<MellanoxApiResponseItem[]> ExecuteAsync(HostInfo hostInfo, bool ignoreCache, MellanoxApiRequestItem[] requestItems = null, bool extendedLogging = false)
    {
        var key = GetKey(hostInfo.Hostname, hostInfo.Username, hostInfo.Password, requestItems, hostInfo.HostId);
        using (await _asyncReaderWriterLock.ReaderLockAsync())
        {
            _keys.AddOrUpdate(key, key, (k, v) => key);

            if (ignoreCache)
            {
                var result = await _master.ExecuteAsync(hostInfo, true, requestItems, extendedLogging);
                // MaxValue gives no time-based expiry; the entry stays until ClearCacheForHost
                // removes it or the next forced refresh overwrites it.
                _cache.Add(key, result, DateTimeOffset.MaxValue);
                return result;
            }

            // The inner runner is called only when the key is missing, and concurrent callers with
            // the same key share a single inner call.
            return await _cache.GetOrAddAsync(key, () => _master.ExecuteAsync(hostInfo, false, requestItems, extendedLogging), DateTimeOffset.MaxValue);
        }
    }

    public void ClearCacheForHost(string hostname)
    {
        using (_asyncReaderWriterLock.WriterLock()) {
            foreach (var pair in _keys)
            {
                // This is a substring test over the whole key, so any entry whose hostname,
                // credentials or item names contain the text is removed.
                if (pair.Value.Contains(hostname))
                {
                    _cache.Remove(pair.Key);
                    _keys.TryRemove(pair.Key, out _);
                }    
            }
        }
    }

    private string GetKey(string hostname, string username, string password, MellanoxApiRequestItem[] requestItems, int hostId)
    {
        var result = new System.Text.StringBuilder();
            
        // Example: "sw1", "admin", "pw", items A then B and HostId 7 give "sw1_admin_pw_A_B_7";
        // null items give "sw1_admin_pw_7". The order of the items changes the key.
        result.Append($"{hostname}_{username}_{password}");

        if (requestItems != null)
        {
            foreach (var requestItem in requestItems)
            {
                result.Append("_");
                result.Append(requestItem.Name);    
            }
        }

        result.Append($"_{hostId}");
            
        return result.ToString();
    }
}
