/*
 * Returns one named item from the host's Mellanox XML data. The second colon-separated part of the
 * source is taken as an item name, the runner's full item list for the host is fetched, and the
 * Value of the item with that Name is returned, or null when none matches.
 */
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;

namespace Vallalin.Inventory.Data.MellanoxSource
{
    public class MellanoxSource
    {
        public string Command;
    }
    

    public class MellanoxXmlSourceProvider : IVallalinSource
    {
        private readonly IMellanoxXmlRunner xmlRunner;

        public MellanoxXmlSourceProvider(IMellanoxXmlRunner xmlRunner)
        {
            this.xmlRunner = xmlRunner;
        }

        public Task<Common.Profile.ReceivedData> RetrieveDataAsync(string source, string stubSource,
            HostInfo hostInfo,
            bool ignoreCache, StubMode stubMode, string statusSource = null, bool extendedLogging = false,
            bool throwOnError = false)
        {
            var parsedSource = ParseCommand(source);

            return ExecuteCommand(parsedSource, hostInfo, ignoreCache, extendedLogging);
        }
        

        private static MellanoxSource ParseCommand(string command)
        {
            // Only parts[1] is used, so anything after a second colon is ignored. For example,
            // "mlx:fan1:x" looks up "fan1".
            var parts = command.Split(":");
            if (parts.Length < 2)
                throw new HostDataException("too few parts in command: " + command);
            
            var result = new MellanoxSource()
            {
                Command = parts[1],
            };

            return result;
        }

        
        private async Task<Common.Profile.ReceivedData> ExecuteCommand(MellanoxSource source,
            HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false)
        {
            // The runner is given no command name, so the whole item set is fetched and then
            // filtered locally.
            var res = await xmlRunner
                .ExecuteAsync(hostInfo, ignoreCache, extendedLogging: extendedLogging)
                .ConfigureAwait(false);
            // An absent name leaves resItem null and gives a null Value. Two items with the same
            // Name make SingleOrDefault throw.
            var resItem = res.SingleOrDefault(i => i.Name == source.Command);
            
            return new Common.Profile.ReceivedData()
            {
                Value = resItem?.Value,
                OriginValue = resItem?.Value,
            };
        }
    }
}
