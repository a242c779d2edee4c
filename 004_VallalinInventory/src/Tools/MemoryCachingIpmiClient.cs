/*
 * Wraps another IIpmiClient and keeps each host's sensor list in memory, keyed by hostname,
 * username, password and host id. GetSensorStates serves cached lists unless told to ignore the
 * cache, which refreshes the entry; ClearCacheForHost drops entries so the next call reaches the
 * wrapped client. Command building passes straight through.
 */
using Vallalin.Common.Ipmi;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Types;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Vallalin.Inventory.Tools
{
    public class MemoryCachingIpmiClient : IIpmiClient
    {
        private readonly IIpmiClient _master;
        private readonly ConcurrentDictionary<string, List<HostIpmiSensor>> _cache = new ConcurrentDictionary<string, List<HostIpmiSensor>>();

        public MemoryCachingIpmiClient(IIpmiClient master)
        {
            _master = master;
        }

        public void ClearCacheForHost(string hostname)
        {
            foreach (var k in _cache.Keys)
            {
                // Matching is by substring over the whole key, so any key containing hostname
                // anywhere is removed.
                if (k.Contains(hostname))
                {
                    _cache.TryRemove(k, out var dummy);
                }
            }
        }

        public List<HostIpmiSensor> GetSensorStates(HostInfo hostInfo, bool ignoreCache, string ipmiToolInterface = null, bool extendedLogging = false)
        {
            var key = GetKey(hostInfo.Hostname, hostInfo.Username, hostInfo.Password, hostInfo.HostId);
            if (ignoreCache)
            {
                // A forced read always replaces the stored list, so later cached calls see the
                // fresh one.
                List<HostIpmiSensor> result = _master.GetSensorStates(hostInfo, ignoreCache: true, ipmiToolInterface, extendedLogging);
                _cache.AddOrUpdate(key, key2 => result, (key2, oldValue) => result);
                return result;
            }

            // On a miss the wrapped client is called with extended logging off, whatever was
            // passed in.
            return _cache.GetOrAdd(key, cmd => _master.GetSensorStates(hostInfo, ignoreCache: false, ipmiToolInterface, extendedLogging:false));
        }

        public string CreateCommandByType(string cmd_key, string host, string login, string password, string ipmiToolInterface = null)
        {
            return _master.CreateCommandByType(cmd_key, host, login, password, ipmiToolInterface);
        }

        public string CreateStubCommandByType(string cmd_key, string ipmiToolInterface = null)
        {
            return _master.CreateStubCommandByType(cmd_key, ipmiToolInterface);
        }

        /// <summary>
        /// For example host h1, login u, password p and id 7 give "h1:u:p:7".
        /// </summary>
        private string GetKey(string host, string login, string password, int hostId) => $"{host}:{login}:{password}:{hostId}";
    }
}
