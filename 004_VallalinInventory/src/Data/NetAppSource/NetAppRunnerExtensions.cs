/*
 * Wraps four INetAppRunner requests (system, drives, events and an arbitrary command) in the same
 * two-host pattern, built on HostInfo.Hostname and Hostname2. Each method first queries the host
 * as given. When stubMode is CurrentFirst, it then repeats the request against a clone whose
 * Hostname is replaced by Hostname2, with ignoreCache forced to false. Only
 * VallalinNotConnectedException is caught: for hosts set to the REST option the request is retried
 * once on Hostname2, and a second not-connected failure is swallowed. The last assigned result is
 * returned, so when no host answers callers get an empty JSON object, array or list rather than an
 * exception.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.NetApp;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Newtonsoft.Json.Linq;

namespace Vallalin.Inventory.Data.NetAppSource
{
    public static class NetAppRunnerExtensions
    {
        public static async Task<StorageSystemInfo> RequestSystemAsyncEx(this INetAppRunner netAppRunner, HostInfo hostInfo, bool ignoreCache, StubMode stubMode, bool extendedLogging = false)
        {
            // Placeholder returned when the first request is not connected and no REST retry
            // replaces it; Json starts as an empty object, so that path never yields a null Json.
            var result = new StorageSystemInfo { Json = new JObject() };

            try
            {
                result = await netAppRunner.RequestSystemAsync(hostInfo, ignoreCache, extendedLogging);

                if (stubMode == StubMode.CurrentFirst)
                {
                    // The clone lets the second request use another hostname while the caller's
                    // HostInfo keeps its own Hostname.
                    var hostInfoClone = hostInfo.Clone();
                    // With no second hostname, the primary result is returned and no second
                    // request is made.
                    if (string.IsNullOrEmpty(hostInfo.Hostname2))
                        return result;
                    
                    hostInfoClone.Hostname = hostInfoClone.Hostname2;
                    // If this call throws VallalinNotConnectedException, control jumps to the
                    // catch below, where result still holds the primary answer unless the REST
                    // retry replaces it.
                    await netAppRunner.RequestSystemAsync(hostInfoClone, false, extendedLogging);
                }
            }
            catch (VallalinNotConnectedException ex)
            {
                // Only REST-configured hosts get the fallback; for other options, whatever result
                // held when the exception arose is returned.
                if (hostInfo.NetAppOption == NetAppApi.REST)
                {
                    try
                    {
                        var hostInfoClone = hostInfo.Clone();
                        // The retry targets the second hostname on a copy, leaving hostInfo
                        // untouched for the caller.
                        hostInfoClone.Hostname = hostInfoClone.Hostname2;
                        result = await netAppRunner.RequestSystemAsync(hostInfoClone, false, extendedLogging);
                    }
                    catch (VallalinNotConnectedException innerEx)
                    {
                    }
                }
            }

            return result;
        }

        public static async Task<SystemDrivesInfo> RequestDrivesAsyncEx(this INetAppRunner netAppRunner, HostInfo hostInfo, bool ignoreCache, StubMode stubMode, bool extendedLogging = false)
        {
            // Empty-array placeholder returned when the first request is not connected and no
            // retry succeeds.
            var result = new SystemDrivesInfo {ListJson = new JArray() };

            try
            {
                result = await netAppRunner.RequestDrivesAsync(hostInfo, ignoreCache, extendedLogging);

                // Unlike the system variant there is no empty-Hostname2 check, and the drives
                // result from Hostname2 replaces the primary one.
                if (stubMode == StubMode.CurrentFirst)
                {
                    var hostInfoClone = hostInfo.Clone();
                    hostInfoClone.Hostname = hostInfoClone.Hostname2;
                    result = await netAppRunner.RequestDrivesAsync(hostInfoClone, false, extendedLogging);
                }
            }
            catch (VallalinNotConnectedException ex)
            {
                if (hostInfo.NetAppOption == NetAppApi.REST)
                {
                    try
                    {
                        var hostInfoClone = hostInfo.Clone();
                        hostInfoClone.Hostname = hostInfoClone.Hostname2;
                        result = await netAppRunner.RequestDrivesAsync(hostInfoClone, false, extendedLogging);
                    }
                    catch (VallalinNotConnectedException innerEx)
                    {
                    }
                }
            }

            return result;
        }

        public static async Task<List<NetappEventInfo>> RequestEventsAsyncEx(this INetAppRunner netAppRunner, HostInfo hostInfo, bool ignoreCache, StubMode stubMode, int lastEvent = 0, bool extendedLogging = false)
        {
            // Starts as an empty list, which is returned when the first request is not connected
            // and no retry succeeds.
            var _result = new List<NetappEventInfo>();

            try
            {
                // lastEvent is forwarded unchanged to both the primary request and every Hostname2
                // request.
                _result = await netAppRunner.RequestEventsAsync(hostInfo, ignoreCache, lastEvent, extendedLogging);

                if (stubMode == StubMode.CurrentFirst)
                {
                    var hostInfoClone = hostInfo.Clone();
                    hostInfoClone.Hostname = hostInfoClone.Hostname2;
                    _result = await netAppRunner.RequestEventsAsync(hostInfoClone, false, lastEvent, extendedLogging);
                }
            }
            catch (VallalinNotConnectedException ex)
            {
                if (hostInfo.NetAppOption == NetAppApi.REST)
                {
                    try
                    {
                        var hostInfoClone = hostInfo.Clone();
                        hostInfoClone.Hostname = hostInfoClone.Hostname2;
                        _result = await netAppRunner.RequestEventsAsync(hostInfoClone, false, lastEvent, extendedLogging);
                    }
                    catch (VallalinNotConnectedException innerEx)
                    {
                    }
                }
            }

            return _result;
        }

        public static async Task<AnyInfo> RequestAnyEx(this INetAppRunner netAppRunner, HostInfo hostInfo, string anyCommand, bool ignoreCache, StubMode stubMode, bool extendedLogging = false)
        {
            // JToken.Parse("{}") gives an empty object as the default AnyInfo payload.
            var _result = new AnyInfo { JToken = JToken.Parse("{}") };

            try
            {
                // anyCommand is passed verbatim to the primary request and to each Hostname2
                // request.
                _result = await netAppRunner.RequestAny(hostInfo, anyCommand, ignoreCache, extendedLogging);

                if (stubMode == StubMode.CurrentFirst)
                {
                    var hostInfoClone = hostInfo.Clone();
                    hostInfoClone.Hostname = hostInfoClone.Hostname2;
                    _result = await netAppRunner.RequestAny(hostInfoClone, anyCommand, false, extendedLogging);
                }
            }
            catch (VallalinNotConnectedException ex)
            {
                if (hostInfo.NetAppOption == NetAppApi.REST)
                {
                    try
                    {
                        var hostInfoClone = hostInfo.Clone();
                        hostInfoClone.Hostname = hostInfoClone.Hostname2;
                        _result = await netAppRunner.RequestAny(hostInfoClone, anyCommand, false, extendedLogging);
                    }
                    catch (VallalinNotConnectedException innerEx)
                    {
                    }
                }
            }

            return _result;
        }
    }
}
