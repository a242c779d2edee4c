/*
 * Places an in-memory cache in front of another IRedfishRunner and keys each JSON result by host,
 * credentials, command text and host id. ExecuteAsync records the key under a shared reader lock.
 * It then either refreshes the entry from the inner runner or returns the cached value.
 * ClearCacheForHost takes the writer lock and drops the entries whose key contains the hostname.
 */
using System.Collections.Concurrent;
using System.Text;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Types;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;

namespace Vallalin.Inventory.Tools;

public class MemoryCachingRedfishRunner : IRedfishRunner
{
    private readonly IRedfishRunner _master;
    private readonly IAppCache _cache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
    private readonly ConcurrentDictionary<string, string> _keys = new();
    private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();

    public MemoryCachingRedfishRunner(IRedfishRunner master) => _master = master;

    public async Task<JToken> ExecuteAsync(HostInfo hostInfo, RedfishCommand command, RedfishCommand stubCommand, bool ignoreCache, bool extendedLogging = false,
        bool throwOnError = false)
    {
        // The key uses command.ToString() with spaces removed. stubCommand, extendedLogging and
        // throwOnError are left out, so calls that differ only in those share an entry.
        var key = GetKey(hostInfo.Hostname, hostInfo.Username, hostInfo.Password, command.ToString(), hostInfo.HostId);
        using (await _asyncReaderWriterLock.ReaderLockAsync())
        {
            _keys.AddOrUpdate(key, key, (k, v) => key);

            if (ignoreCache)
            {
                // throwOnError is forwarded to the inner runner; only a returned result gets cached.
                var result = await _master.ExecuteAsync(hostInfo, command, stubCommand, true, extendedLogging, throwOnError);
                _cache.Add(key, result, DateTimeOffset.MaxValue);
                return result;
            }

            // On a miss the inner call runs once. Its result stays with no time-based expiry until
            // a clear removes it or a forced refresh replaces it.
            return await _cache.GetOrAddAsync(key, () => _master.ExecuteAsync(hostInfo, command, stubCommand, false, extendedLogging, throwOnError), DateTimeOffset.MaxValue);
        }
    }

    public void ClearCacheForHost(string hostname)
    {
        // The writer lock blocks the thread until running ExecuteAsync calls release their reader
        // locks, and it holds off new calls until the loop ends.
        using (_asyncReaderWriterLock.WriterLock()) {
            foreach (var pair in _keys)
            {
                // This is a substring test on the full key text, so credentials or commands that
                // contain the hostname also match.
                if (pair.Value.Contains(hostname))
                {
                    _cache.Remove(pair.Key);
                    _keys.TryRemove(pair.Key, out _);
                }    
            }
        }
    }

    private string GetKey(string hostname, string username, string password, string command, int hostId)
    {
        var result = new StringBuilder();

        var cmd = command.Replace(" ", "");
        // Example: "bmc1", "root", "pw", a command rendering as "Get Chassis" and HostId 9 give
        // "bmc1_root_pw_GetChassis_9".
        result.Append($"{hostname}_{username}_{password}_{cmd}_{hostId}");
        
        return result.ToString();
    }
}
