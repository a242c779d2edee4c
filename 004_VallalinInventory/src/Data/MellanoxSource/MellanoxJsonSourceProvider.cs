/*
 * Reads a value from JSON returned by a Mellanox command. The source
 * "<prefix>:<command>:<jsonPath>" is parsed, the command is run through the JSON runner with the
 * same text as its stub name, and the JSON path is applied to the returned document. One match
 * yields that token, no match yields null, and several matches yield the token array.
 */
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Newtonsoft.Json.Linq;

namespace Vallalin.Inventory.Data.MellanoxSource
{
    /// <summary>
    /// Parsed source. Command and StubCommand hold the same text, and JsonPath is everything after
    /// the second colon.
    /// </summary>
    public class MellanoxJsonSource
    {
        public string Command;
        public string JsonPath;
        public string StubCommand;
    }


    public class MellanoxJsonSourceProvider : IVallalinSource
    {
        private readonly IMellanoxJsonRunner _jsonRunner;

        public MellanoxJsonSourceProvider(IMellanoxJsonRunner jsonRunner)
        {
            _jsonRunner = jsonRunner;
        }

        public Task<Common.Profile.ReceivedData> RetrieveDataAsync(string source, string stubSource,
            HostInfo hostInfo,
            bool ignoreCache, StubMode stubMode, string statusSource = null, bool extendedLogging = false,
            bool throwOnError = false)
        {
            var parsedSource = ParseCommand(source);

            return ExecuteCommand(parsedSource, hostInfo, ignoreCache, extendedLogging);
        }


        private static MellanoxJsonSource ParseCommand(string command)
        {
            var parts = command.Split(":");
            if (parts.Length < 3)
                throw new HostDataException("too few parts in command (must be 3): " + command);

            // The JSON path may contain colons, so the trailing parts are rejoined. For example,
            // "m:show:$.a['b:c']" splits into four parts and parts[2] becomes "$.a['b:c']".
            if (parts.Length > 3)
                parts[2] = string.Join(':', parts, 2, parts.Length - 2);

            var result = new MellanoxJsonSource
            {
                Command = parts[1],
                JsonPath = parts[2],
                StubCommand = parts[1],
            };

            return result;
        }


        private async Task<Common.Profile.ReceivedData> ExecuteCommand(MellanoxJsonSource source,
            HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false)
        {
            var res = await _jsonRunner
                .ExecuteAsync(hostInfo, source.Command, source.StubCommand, ignoreCache, extendedLogging)
                .ConfigureAwait(false);

            var tokens = res.SelectTokens(source.JsonPath).ToArray();

            object result = null;

            // The result's shape depends on the match count, so callers must handle a single
            // JToken, null, or a JToken array.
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

            return new Common.Profile.ReceivedData()
            {
                Value = result,
                OriginValue = result,
            };
        }
    }
}
