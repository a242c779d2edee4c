/*
 * Parses colon-separated Redfish source strings into an HTTP method, URL, optional body, ETag,
 * links and JSONPath, runs them through IRedfishRunner, and extracts the matching tokens. The
 * second segment picks the form: post and patch carry a body, patchWithEtag adds an ETag before
 * the body, and delete takes only a URL. Anything else is a get whose second segment is the URL
 * and whose third is the JSONPath. URLs not already starting with /redfish/v1/ get that prefix.
 * The parser always sets Command and StubCommand to the same RedfishCommand instance.
 */
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using System.Linq;

namespace Vallalin.Inventory.Data.RedfishSource
{
    public static class RedfishSourceParser
    {
	    /// <summary>
	    /// Prepended to any URL that does not already start with it; e.g. Systems/1 becomes
	    /// /redfish/v1/Systems/1.
	    /// </summary>
	    private const string Prefix = "/redfish/v1/";

        public static RedfishSource Parse(string source)
        {
            var tokens = source.Split(":");

            // patch or post
            if (tokens[1] == "post" || tokens[1] == "patch")
            {
                // Form: redfish:post:url:body. Body parts after the fourth segment are rejoined,
                // so colons inside the body survive.
                if (tokens.Length < 4)
                    throw new HostDataException("too few parts in command (must be 4): " + source);

                var data = tokens[3];
                if (tokens.Length > 4)
                    data = string.Join(':', tokens, 3, tokens.Length - 3);

                // Square brackets stand in for braces: redfish:patch:Systems/1:[Name:x] gives the
                // body {Name:x}. Every bracket is replaced, so the body cannot contain a JSON
                // array.
                data = data.Replace("[", "{").Replace("]", "}");
                var patchPostCommand = new RedfishCommand {
                    Method = tokens[1],
                    Url = tokens[2].StartsWith(Prefix) ? tokens[2] : Prefix + tokens[2],
                    Data = data
                };
                return new RedfishSource
                {
                    Command = patchPostCommand,
                    StubCommand = patchPostCommand
                };
            }
            else
            {
                // Every remaining form needs at least three parts.
                if (tokens.Length < 3)
                    throw new HostDataException("too few parts in command (must be 3): " + source);

                // patchWithEtag
                if (tokens[1] == "patchWithEtag")
                {
                    // Form: redfish:patchWithEtag:url:etag:body; the ETag is a single segment, so
                    // it cannot contain a colon.
                    if (tokens.Length < 5)
                        throw new HostDataException("too few parts in command: " + source);

                    var data = tokens[4];
                    if (tokens.Length > 5)
                        data = string.Join(':', tokens, 4, tokens.Length - 4);

                    data = data.Replace("[", "{").Replace("]", "}");

                    // Sent as a plain patch with Etag set.
                    var patchCommand = new RedfishCommand {
                        Method = "patch",
                        Url = tokens[2].StartsWith(Prefix) ? tokens[2] : Prefix + tokens[2],
                        Data = data,
                        Etag = tokens[3]
                    };

                    return new RedfishSource
                    {
                        Command = patchCommand,
                        StubCommand = patchCommand
                    };
                }

                // Rejoins everything from the third segment on, so a delete URL or a get JSONPath
                // that contains colons stays whole; e.g. parts redfish, x, $.a, b give tokens[2] =
                // $.a:b.
                if (tokens.Length>3)
					tokens[2] = string.Join(':', tokens, 2, tokens.Length - 2);
                // delete
                if (tokens[1] == "delete")
                {
                    // Example: redfish:delete:Sessions/5 deletes /redfish/v1/Sessions/5.
                    var deleteCommand = new RedfishCommand {
                        Method = "delete",
                        Url = tokens[2].StartsWith(Prefix) ? tokens[2] : Prefix + tokens[2]
                    };
                    
                    return new RedfishSource
                    {
                        Command = deleteCommand,
                        StubCommand = deleteCommand
                    };
                }

                // get
                var command = ParseGetCommand(tokens);

                // redfish:localhost/redfish/v1/Chassis/Baseboard|Links.Drives
                return new RedfishSource
                {
                    Command = command,
                    JsonPath = tokens[2],
                    StubCommand = command
                };
            }
        }

        /// <summary>
        /// Builds the get from the second segment: either a plain URL, or URL|links, where the text
        /// after the bar is split on dots. Example: Chassis/Baseboard|Links.Drives gives URL
        /// /redfish/v1/Chassis/Baseboard and Links [Links, Drives].
        /// </summary>
        private static RedfishCommand ParseGetCommand(string[] tokens)
        {
            if (!tokens[1].Contains("|"))
            {
                return new RedfishCommand
                {
                    Method = "get",
                    Url = tokens[1].StartsWith(Prefix) ? tokens[1] : Prefix + tokens[1]
                };
            }
            
            // redfish:localhost/redfish/v1/Chassis/Baseboard|Links.Drives:$...... - в поле Link указывается
            // ссылка для последующего подщета DriveCount или реальных дисков в слотах.
            var split = tokens[1].Split('|');
            // Only the text between the first and second bar is used; anything after a second bar
            // is ignored.
            var links = split[1].Split(".");
                
            return new RedfishCommand
            {
                Method = "get",
                Url = split[0].StartsWith(Prefix) ? split[0] : Prefix + split[0],
                Links = links
            };
        }
    }

    public class RedfishSource
    {
        public RedfishCommand Command { get; set; }

        /// <summary>
        /// Set only for get commands and null otherwise; ExecuteCommand treats null as $.
        /// </summary>
        public string JsonPath { get; set; }

        /// <summary>
        /// Passed to the runner alongside Command; after parsing it is always the same instance.
        /// </summary>
        public RedfishCommand StubCommand { get; set; }
    }

    public class RedfishSourceProvider : IVallalinSource
    {
        private readonly IRedfishRunner _runner;

        public RedfishSourceProvider(IRedfishRunner runner)
        {
            _runner = runner;
        }

        public Task<ReceivedData> RetrieveDataAsync(string source, string stubSource, HostInfo hostInfo, bool ignoreCache, StubMode stubMode,
            string statusSource = null, bool extendedLogging = false, bool throwOnError = false)
        {
            var redfishSource = RedfishSourceParser.Parse(source);
            return ExecuteCommand(redfishSource, hostInfo, ignoreCache, extendedLogging, throwOnError);
        }

        private async Task<ReceivedData> ExecuteCommand(RedfishSource source, HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false, bool throwOnError = false)
        {
            // Unlike the other providers, this one forwards throwOnError to its runner.
            var res = await _runner.ExecuteAsync(hostInfo, source.Command, source.StubCommand, ignoreCache, extendedLogging, throwOnError).ConfigureAwait(false);

            // A null JsonPath selects the root, giving one token: the whole response.
            var tokens = res.SelectTokens(source.JsonPath ?? "$").ToArray();
				
            object result = null;
            // One match is returned as the token, none as null, and several as a JToken array.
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
