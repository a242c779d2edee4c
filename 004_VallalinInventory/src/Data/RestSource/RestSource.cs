/*
 * Reads a value from a REST endpoint given by a colon-separated string of method, URL and
 * JSONPath. ParseCommand reassembles URLs that contain colons. ExecuteCommand calls IRestRunner
 * with the host's address, credentials, protocol and id, then applies the path to the JSON reply.
 * A null reply gives null Value and OriginValue; otherwise one match gives the token, none gives
 * null and several give an array.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Types;
using Newtonsoft.Json.Linq;
using Vallalin.Common.Profile;
using Microsoft.Extensions.Caching.Memory;
using Vallalin.Common.Stubs;
using System.Linq;

namespace Vallalin.Inventory.Data.RestSource
{
    public class RestSource
    {
        public string Url;
        public string JsonPath;
        public string Method;
    }

    public class RestSourceProvider : IVallalinSource
    {
        private readonly IRestRunner _runner;

        public RestSourceProvider(IRestRunner runner)
        {
            _runner = runner;
        }

        public Task<ReceivedData> RetrieveDataAsync(string source, string stubSource, HostInfo hostInfo, bool ignoreCache, StubMode stubMode, 
            string statusSource = null, bool extendedLogging = false, bool throwOnError = false)
        {
            var command = ParseCommand(source);
            return ExecuteCommand(command, hostInfo, ignoreCache, extendedLogging);
        }

        // rest:get:/api/v1/health/diskDrive/dsnmxx1r:$.data.#host_state
        private static RestSource ParseCommand(string command)
        {
            var src = command.Split(":");

            if (src.Length < 3)
                throw new HostDataException("too few parts in command (must be 3): " + command);

            // Joins everything from index 2 up to the last part into src[2] (the URL), and moves
            // the last part into src[3] (the JSON path).
            if (src.Length > 3)
            {
                src[2] = string.Join(':', src, 2, src.Length-3);
                src[3] = src[src.Length-1];
            }

            var result = new RestSource
            {
                Method = src[1],
                Url = src[2],
                JsonPath = src[3]
            };
            
            return result;
        }

        private async Task<ReceivedData> ExecuteCommand(RestSource source, HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false)
        {
        	// The method string is taken verbatim from the source, e.g. get, and stubMode is not
        	// used by this provider.
        	var res = await _runner.ExecuteAsync(hostInfo.Hostname, hostInfo.Username, hostInfo.Password, hostInfo.Protocol, ignoreCache, source.Url, hostInfo.HostId, source.Method, extendedLogging).ConfigureAwait(false);
            if (res == null)
                return new ReceivedData
                {
                    Value = null,
                    OriginValue = null
                };
            var tokens = res.SelectTokens(source.JsonPath).ToArray();

            object result = null;
            // Same three-shape reduction: the single token itself, null, or the array of tokens.
            switch (tokens.Length)
            {
                case 1:
                    result = tokens.First();
                    break;
                case 0:
                    result = null;
                    break;
                default:
                    result = tokens;
                    break;
            }
            
            return new ReceivedData
            {
                Value = result,
                OriginValue = result
            };
        }
    }
}
