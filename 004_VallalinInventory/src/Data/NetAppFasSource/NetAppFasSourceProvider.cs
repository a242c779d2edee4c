/*
 * Reads a value from NetApp FAS JSON responses. The source "<prefix>:<command>:<jsonPath>" is
 * parsed, the runner executes the command, and the JSON path is applied to the result. The stub
 * name is derived from the command so it contains no "/" or "?".
 */
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;

namespace Vallalin.Inventory.Data.NetAppFasSource
{
    public class NetAppFasSource
    {
        public string Command;
        public string JsonPath;
        public string StubCommand;
    }
    

    public class NetAppFasSourceProvider : IVallalinSource
    {
        private readonly INetAppFasRunner netAppFasRunner;

        public NetAppFasSourceProvider(INetAppFasRunner netAppFasRunner)
        {
            this.netAppFasRunner = netAppFasRunner;
        }

        public Task<Common.Profile.ReceivedData> RetrieveDataAsync(string source, string stubSource,
            HostInfo hostInfo,
            bool ignoreCache, StubMode stubMode, string statusSource = null, bool extendedLogging = false,
            bool throwOnError = false)
        {
            var parsedSource = ParseCommand(source);

            return ExecuteCommand(parsedSource, hostInfo, ignoreCache, extendedLogging);
        }
        

        /// <summary>
        /// For example, "fas:storage/disks?fields=name:$.records[*].name" gives Command
        /// "storage/disks?fields=name" and JsonPath "$.records[*].name". It also gives StubCommand
        /// "storage_slash_disks_question_fields=name". Extra colons are rejoined into the path.
        /// </summary>
        private static NetAppFasSource ParseCommand(string command)
        {
            var parts = command.Split(":");
            if (parts.Length < 3)
                throw new HostDataException("too few parts in command (must be 3): " + command);

            if(parts.Length>3)
                parts[2] = string.Join(':', parts, 2, parts.Length-2);
            
            var result = new NetAppFasSource()
            {
                Command = parts[1],
                JsonPath = parts[2],
                StubCommand = parts[1].Replace("/", "_slash_").Replace("?", "_question_"),
            };

            return result;
        }

        
        private async Task<Common.Profile.ReceivedData> ExecuteCommand(NetAppFasSource source,
            HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false)
        {
            var res = await netAppFasRunner
                .ExecuteAsync(hostInfo, source.Command, source.StubCommand, ignoreCache, extendedLogging)
                .ConfigureAwait(false);

            // When the runner returns no JSON, the task result itself is null, not a ReceivedData
            // with a null Value.
            if (res == null)
                return null;

            var tokens = res.SelectTokens(source.JsonPath).ToArray();

            object result = null;

            // The shape depends on the match count: one match yields the token itself, zero yields
            // null, and several yield the JToken array.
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
