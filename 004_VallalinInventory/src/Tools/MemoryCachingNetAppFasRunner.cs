/*
 * Puts an in-memory cache in front of another INetAppFasRunner and stores each JSON result under a
 * key built from host, credentials, command text and host id. ExecuteAsync holds a shared reader
 * lock while it records the key. It then either forces a fresh inner call that overwrites the
 * entry or reuses the cached one. ClearCacheForHost holds the writer lock while it removes the
 * entries whose key contains the hostname.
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

namespace Vallalin.Inventory.Tools
{
    public class MemoryCachingNetAppFasRunner : INetAppFasRunner
    {
        private readonly INetAppFasRunner _master;
        private readonly IAppCache _cache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
        private readonly ConcurrentDictionary<string, string> _keys = new();
        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new();

        public MemoryCachingNetAppFasRunner(INetAppFasRunner master) => _master = master;

        public async Task<JToken> ExecuteAsync(HostInfo hostInfo, string command, string stubCommand, bool ignoreCache, bool extendedLogging = false)
        {
            var key = GetKey(hostInfo.Hostname, hostInfo.Username, hostInfo.Password, command, hostInfo.HostId);
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                // The key maps to itself; this dictionary is the list of keys that
                // ClearCacheForHost searches.
                _keys.AddOrUpdate(key, key, (k, v) => key);

                if (ignoreCache)
                {
                    // A forced refresh always calls the inner runner with ignoreCache true and
                    // replaces whatever entry the key had.
                    var result = await _master.ExecuteAsync(hostInfo, command, stubCommand, true, extendedLogging);
                    _cache.Add(key, result, DateTimeOffset.MaxValue);
                    return result;
                }

                // stubCommand and extendedLogging are passed through but are not part of the key,
                // so calls that differ only in those share an entry.
                return await _cache.GetOrAddAsync(key, () => _master.ExecuteAsync(hostInfo, command, stubCommand, false, extendedLogging), DateTimeOffset.MaxValue);
            }
        }

        public void ClearCacheForHost(string hostname)
        {
            using (_asyncReaderWriterLock.WriterLock()) {
                foreach (var pair in _keys)
                {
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
                
            // Removing spaces makes "vol show" and "volshow" share one entry. Host "fas1", user
            // "root", password "p" and HostId 2 give "fas1_root_p_volshow_2".
            var cmd = command.Replace(" ", "");
            result.Append($"{hostname}_{username}_{password}_{cmd}_{hostId}");
            
            return result.ToString();
        }
    }
}
