/*
 * Adds an in-memory cache around another IRaidixRunner. It offers a blocking Execute and an
 * ExecuteAsync that share one cache, key set and reader/writer lock. Both record the key under the
 * reader lock. They then either force a fresh inner call that overwrites the entry or return the
 * cached result, fetching it once if it is absent. ClearCacheForHost takes the writer lock and
 * removes every entry whose key contains the hostname.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Services;
using Vallalin.Common.Types;
using LazyCache;
using LazyCache.Providers;
using log4net;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;

namespace Vallalin.Inventory.Tools;

public class MemoryCachingRaidixRunner : IRaidixRunner
{
    private readonly IRaidixRunner _master;
    /// <summary>
    /// The blocking and async methods use this same cache, so a result stored by one is returned by
    /// the other for the same key.
    /// </summary>
    private readonly IAppCache _cache = new CachingService(new MemoryCacheProvider(new Microsoft.Extensions.Caching.Memory.MemoryCache(new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions())));
    private readonly ConcurrentDictionary<string, string> _keys = new ConcurrentDictionary<string, string>();
    private readonly AsyncReaderWriterLock _asyncReaderWriterLock = new AsyncReaderWriterLock();
    private readonly ILog _log = log4net.LogManager.GetLogger(typeof(RaidixClient));

    public MemoryCachingRaidixRunner(IRaidixRunner master)
    {
        _master = master;
    }

    public JToken Execute(HostInfo hostInfo, string stubCommand, bool ignoreCache, string command, bool extendedLogging = false)
    {
        var key = GetKey(hostInfo.Hostname, hostInfo.Username, hostInfo.Password, command);
        // ReaderLock blocks the thread, unlike ReaderLockAsync in ExecuteAsync. Both count as
        // readers of the same lock, so a clear waits for either kind of call.
        using (_asyncReaderWriterLock.ReaderLock())
        {
            _keys.AddOrUpdate(key, key, (k, v) => key);

            if (ignoreCache)
            {
                var result = _master.Execute(hostInfo, stubCommand, true, command, extendedLogging);
                _cache.Add(key, result, DateTimeOffset.MaxValue);
                return result;
            }

            // GetOrAdd runs the inner call only when the key is missing and keeps the result with
            // no time-based expiry.
            return _cache.GetOrAdd(key, () => _master.Execute(hostInfo, stubCommand, false, command, extendedLogging), DateTimeOffset.MaxValue);
        }
    }
    
    public async Task<JToken> ExecuteAsync(HostInfo hostInfo, string stubCommand, bool ignoreCache, string command, bool extendedLogging = false) {
        _log.Debug($"MemoryCachingRaidixRunner ExecuteAsync");
        var key = GetKey(hostInfo.Hostname, hostInfo.Username, hostInfo.Password, command);
        using (await _asyncReaderWriterLock.ReaderLockAsync())
        {
            _keys.AddOrUpdate(key, key, (k, v) => key);

            if (ignoreCache)
            {
                var result = await _master.ExecuteAsync(hostInfo, stubCommand, true, command, extendedLogging);
                _cache.Add(key, result, DateTimeOffset.MaxValue);
                return result;
            }

            return await _cache.GetOrAddAsync(key, () => _master.ExecuteAsync(hostInfo, stubCommand, false, command, extendedLogging), DateTimeOffset.MaxValue);
        }
    }

    public void ClearCacheForHost(string hostname)
    {
        using (_asyncReaderWriterLock.WriterLock()) {
            foreach (var pair in _keys)
            {
                // This is a substring test over the whole key text, so credentials or commands
                // that contain the hostname also match.
                if (pair.Value.Contains(hostname))
                {
                    _cache.Remove(pair.Key);
                    _keys.TryRemove(pair.Key, out _);
                }    
            }
        }
    }

    private string GetKey(string hostname, string username, string password, string command)
    {
        var result = new StringBuilder();

        var cmd = command.Replace(" ", "");
        // The key has no host id, so two hosts with the same hostname, credentials and command
        // share one entry. Example: "r1", "admin", "pw" and "show raid" give
        // "r1_admin_pw_showraid".
        result.Append($"{hostname}_{username}_{password}_{cmd}");
        
        return result.ToString();
    }
}
