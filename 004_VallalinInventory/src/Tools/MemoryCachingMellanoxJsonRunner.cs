/*
 * Wraps another IMellanoxJsonRunner and caches each command's JSON result per host and credentials
 * in a LazyCache store with absolute expiration at DateTimeOffset.MaxValue. Executions hold a
 * shared reader lock and clearing holds the exclusive writer lock, so a clear cannot interleave
 * with a read or refresh. Every key used is also recorded in _keys, which ClearCacheForHost scans
 * to find a host's entries.
 */
using Vallalin.Common;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Types;
using LazyCache;
using LazyCache.Providers;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace Vallalin.Inventory.Tools
{
    public class MemoryCachingMellanoxJsonRunner : IMellanoxJsonRunner
    {
        private readonly IMellanoxJsonRunner _master;
        private readonly IAppCache _cache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
        /// <summary>
        /// Key and value are the same string; only the value is matched in ClearCacheForHost.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _keys = new ConcurrentDictionary<string, string>();
        private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new AsyncReaderWriterLock();

        public MemoryCachingMellanoxJsonRunner(IMellanoxJsonRunner master)
        {
            _master = master;
        }

        public async Task<JToken> ExecuteAsync(HostInfo hostInfo, string command, string stubCommand, bool ignoreCache, bool extendedLogging = false)
        {
            var key = GetKey(hostInfo.Hostname, hostInfo.Username, hostInfo.Password, command, hostInfo.HostId);
            using (await _asyncReaderWriterLock.ReaderLockAsync())
            {
                // The key is recorded before the call, so it exists here even if the wrapped
                // execution throws.
                _keys.AddOrUpdate(key, key, (res, key2) => key);
                if (ignoreCache)
                {
                    var result = await _master.ExecuteAsync(hostInfo, command, stubCommand, ignoreCache: true, extendedLogging);
                    // DateTimeOffset.MaxValue keeps the entry until ClearCacheForHost removes it.
                    _cache.Add(key, result, DateTimeOffset.MaxValue);
                    return result;
                }

                return await _cache.GetOrAddAsync(key, () => _master.ExecuteAsync(hostInfo, command, stubCommand, ignoreCache: false, extendedLogging), DateTimeOffset.MaxValue);
            }
        }

        public void ClearCacheForHost(string hostname)
        {
            // The synchronous writer lock waits for all running executions to release their reader
            // locks.
            using (_asyncReaderWriterLock.WriterLock())
            {
                foreach (var key in _keys)
                {
                    if (key.Value.Contains(hostname))
                    {
                        _cache.Remove(key.Key);
                        _keys.TryRemove(key.Key, out string _);
                    }
                }
            }
        }

        private string GetKey(string hostname, string username, string password, string command, int hostId)
        {
            var sb = new StringBuilder();
            // Spaces are removed, so "show  ports" and "show ports" share one entry; host h1, user
            // u, password p, that command and id 7 give "h1_u_p_showports_7".
            var cmdCompact = command.Replace(" ", "");
            sb.Append($"{hostname}_{username}_{password}_{cmdCompact}_{hostId}");
            return sb.ToString();
        }
    }
}
