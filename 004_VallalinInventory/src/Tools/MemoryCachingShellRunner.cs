/*
 * Caches the results of another IShellRunner in a concurrent dictionary keyed by command text and
 * host id, with no lock and no expiry.
 */
using System.Collections.Concurrent;
using Vallalin.Common.Shell;
using Vallalin.Common.Types;

namespace Vallalin.Inventory.Tools;

public class MemoryCachingShellRunner : IShellRunner
{
    private readonly IShellRunner _master;
    private readonly ConcurrentDictionary<string, ShellRunResult> _cache = new();

    public MemoryCachingShellRunner(IShellRunner master) => _master = master;

    public void ClearCacheForHost(string hostname)
    {
        // Keys returns a snapshot, so removing entries inside the loop does not disturb the
        // iteration.
        var keys = _cache.Keys;
        foreach (var key in keys)
        {
            // Keys hold only the command text and host id, so a key matches only when the hostname
            // appears in that text.
            if (key.Contains(hostname))
            {
                _cache.TryRemove(key, out _);
            }    
        }
    }

    public ShellRunResult Execute(string command, bool ignoreCache, string stubCommand = null, HostInfo hostInfo = null, bool extendedLogging = false, bool canUseStubs = true)
    {
        ShellRunResult result;
        // Example: command "uptime" with HostId 5 gives "uptime_5". With no hostInfo the key is
        // "uptime_", which every call without a host shares.
        var key = GetKey(command, hostInfo?.HostId);
        if (ignoreCache)
        {
            result = _master.Execute(command, true, stubCommand, hostInfo, extendedLogging, canUseStubs);
            // A forced run overwrites the stored result, so later cached calls see it.
            _cache.AddOrUpdate(key, cmd => result, (key, oldValue) => result);
        }
        else
        {
            // If callers race on a missing key, GetOrAdd can run the inner command more than once,
            // but it keeps only one result.
            result = _cache.GetOrAdd(key, _ => _master.Execute(command, false, stubCommand, hostInfo, extendedLogging, canUseStubs));
        }

        return result;
    }

    private string GetKey(string command, int? hostId) => $"{command}_{hostId}";
}
