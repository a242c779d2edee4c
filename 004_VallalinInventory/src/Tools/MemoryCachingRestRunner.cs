/*
 * Caches the JSON results of another IRestRunner in memory. A blocking Execute and an async
 * ExecuteAsync share one cache, key set and reader/writer lock. Keys combine hostname,
 * credentials, the command with spaces removed, host id and method. Each call records its key
 * under the reader lock. It then either forces a fresh inner call that overwrites the entry or
 * reuses the cached result. ClearCacheForHost removes matching keys under the writer lock.
 */
using System.Collections.Concurrent;
using System.Text;
using Vallalin.Common.ServiceInterfaces;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;

namespace Vallalin.Inventory.Tools;

public class MemoryCachingRestRunner : IRestRunner
{
    private readonly IRestRunner _master;
    private readonly IAppCache _cache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
    private readonly ConcurrentDictionary<string, string> _keys = new();
    private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();

    public MemoryCachingRestRunner(IRestRunner master) => _master = master;

    public JToken Execute(string hostname, string username, string password, string protocol, bool ignoreCache, string command, int hostId, string method,
        bool extendedLogging = false)
    {
        // protocol and extendedLogging are not part of the key, so the same command sent over
        // different protocols shares one entry.
        var key = GetKey(hostname, username, password, command, hostId, method);
        // This blocking reader lock shares the reader side with ExecuteAsync, so a clear waits for
        // calls of both kinds.
        using (_asyncReaderWriterLock.ReaderLock())
        {
            _keys.AddOrUpdate(key, key, (k, v) => key);

            if (ignoreCache)
            {
                var result = _master.Execute(hostname, username, password, protocol, true, command, hostId, method, extendedLogging);
                _cache.Add(key, result, DateTimeOffset.MaxValue);
                return result;
            }

            // A miss calls the inner runner and caches its result with no time-based expiry.
            // ExecuteAsync with the same key finds this entry.
            return _cache.GetOrAdd(key, () => _master.Execute(hostname, username, password, protocol, false, command, hostId, method, extendedLogging), DateTimeOffset.MaxValue);
        }
    }
    
    public async Task<JToken> ExecuteAsync(string hostname, string username, string password, string protocol, bool ignoreCache, string command, int hostId, string method,
        bool extendedLogging = false) {
        var key = GetKey(hostname, username, password, command, hostId, method);
        using (await _asyncReaderWriterLock.ReaderLockAsync())
        {
            _keys.AddOrUpdate(key, key, (k, v) => key);

            if (ignoreCache)
            {
                var result = await _master.ExecuteAsync(hostname, username, password, protocol, true, command, hostId, method, extendedLogging);
                _cache.Add(key, result, DateTimeOffset.MaxValue);
                return result;
            }

            // A hit returns the value stored by either method. A miss awaits one inner call, and
            // concurrent callers with that key share it.
            return await _cache.GetOrAddAsync(key, () => _master.ExecuteAsync(hostname, username, password, protocol, false, command, hostId, method, extendedLogging), DateTimeOffset.MaxValue);
        }
    }

    public void ClearCacheForHost(string hostname)
    {
        using (_asyncReaderWriterLock.WriterLock()) {
            foreach (var pair in _keys)
            {
                // This is a substring test over the whole key, so hostname text that appears in
                // the credentials or the command also matches.
                if (pair.Value.Contains(hostname))
                {
                    _cache.Remove(pair.Key);
                    _keys.TryRemove(pair.Key, out _);
                }    
            }
        }
    }

    private string GetKey(string hostname, string username, string password, string command, int hostId, string method)
    {
        var result = new StringBuilder();

        var cmd = command.Replace(" ", "");
        // Example: host "h1", user "u", password "p", command "/a b", hostId 4 and method "GET"
        // give "h1_u_p_/ab_4_GET".
        result.Append($"{hostname}_{username}_{password}_{cmd}_{hostId}_{method}");
        
        return result.ToString();
    }
}
