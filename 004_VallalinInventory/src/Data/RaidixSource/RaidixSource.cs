/*
 * Reads one value from a runner's JSON response. A source string names a URL and a JSONPath; the
 * runner fetches the JSON, and the path is applied to one element of the response's result array.
 * ParseCommand takes the second segment as the URL and rejoins the rest as the path.
 * ExecuteCommand reduces the matches to a single token, null or an array. A missing response, a
 * missing result field or a too-short result array yields a ReceivedData whose Value is null.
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
using log4net;

namespace Vallalin.Inventory.Data.RaidixSource
{
    public class RaidixSource
    {
        public string Url;
        public string JsonPath;
        /// <summary>
        /// Element of the result array to read; the parser always leaves it at 0.
        /// </summary>
        public int Index = 0;
    }

    public class RaidixSourceProvider : IVallalinSource
    {
        private readonly IRaidixRunner _runner;

        /// <summary>
        /// Static logger shared by all provider instances.
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(RaidixSourceProvider));

        public RaidixSourceProvider(IRaidixRunner runner)
        {
            _runner = runner;
        }

        public Task<ReceivedData> RetrieveDataAsync(string source, string stubSource, HostInfo hostInfo, bool ignoreCache, StubMode stubMode, 
            string statusSource = null, bool extendedLogging = false, bool throwOnError = false)
        {
            var command = ParseCommand(source);
            return ExecuteCommand(command, hostInfo, ignoreCache, extendedLogging);
        }

        private static RaidixSource ParseCommand(string command)
        {
            // Every parsed command is logged at debug level before splitting.
            _log.Debug("Raidix Parse Command in RaidixSourceProvider: " + command);
            var src = command.Split(":");
            if (src.Length < 2)
                throw new HostDataException("too few parts in command (must be 2): " + command);

            int index = 0;
            string json = "";
            // Example: raidix:/api/disks:$.items:x gives Url /api/disks and JsonPath $.items:x;
            // with only two parts the path stays empty.
            if (src.Length > 2)
                json = string.Join(':', src, 2, src.Length - 2);

            var result = new RaidixSource
            {
                Url = src[1],
                JsonPath = json,
                Index = index
            };

            return result;
        }

        private async Task<ReceivedData> ExecuteCommand(RaidixSource source, HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false)
        {
            // source.Url is passed in two argument positions; ignoreCache and extendedLogging are
            // forwarded unchanged.
            var res = await _runner.ExecuteAsync(hostInfo, source.Url, ignoreCache, source.Url, extendedLogging);
            if (res != null)
            {
                if (res["result"] != null)
                {
                    // Guards the indexed read: the result must have more than Index elements, and
                    // that element must be non-null.
                    if (res["result"].Count() > source.Index && res["result"][source.Index] != null)
                    {
                        var results = res["result"][source.Index];
                        var tokens = results.SelectTokens(source.JsonPath).ToArray();

                        object result = null;
                        // One match yields the token itself, none yields null, and several yield
                        // the JToken array, so callers get one of three shapes.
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
                        // OriginValue is left unset here and on the fallback path below.
                        return new ReceivedData
                        {
                            Value = result
                        };
                    }
                }
            }
            return new ReceivedData
            {
                Value = null
            };
        }
    }
}
