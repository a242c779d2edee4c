/*
 * Runs a Redfish command against a host and returns its JSON, either live through a RedfishClient
 * or from stub data, depending on the configured stub mode. ExecuteAsync resolves the base
 * address, picks the stub or live source, saves live results in Write mode and times the call when
 * extended logging is on. GET commands with links go to ExecuteInternalUsingLinksAsync, which
 * follows the links level by level and returns the final documents as one JArray. Other commands
 * are sent as a single request.
 */
using Vallalin.Common.Exceptions;
using Vallalin.Common.Extensions;
using Vallalin.Common.Logging;
using Vallalin.Common.Redfish;
using Vallalin.Common.Services.Config;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.Inventory.DeviceModels.VarTransformation.Expressions;
using Vallalin.SharedLogic.Services.Stubs;
using log4net;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace Vallalin.SharedLogic.Polling.Runners;

public class RedfishRunner : IRedfishRunner
{
    public static readonly string BaseAddressAttributeName = "redfish_api_base_url";

    private bool _configExtendedLogging;
    private readonly StubProperties _stubProps;
    private readonly RedfishStubService _stubService;

    protected readonly ILog Log = LogManager.GetLogger(typeof(RedfishRunner));

    public RedfishRunner(ConfigService configService, RedfishStubService stubService)
    {
        _stubProps = configService.StubProps;
        _stubService = stubService;
        _configExtendedLogging = ExtendedLogging.GetExtendedLogging();
    }

    public async Task<JToken> ExecuteAsync(HostInfo hostInfo, RedfishCommand command, RedfishCommand stubCommand, bool ignoreCache, bool extendedLogging = false, bool throwOnError = false)
    {
        var extLogging = extendedLogging || _configExtendedLogging;
        
        var baseAddress = hostInfo.Attributes?.FirstOrDefault(attr => attr.Name == BaseAddressAttributeName)?.Value;
        if (baseAddress == null)
        {
            baseAddress = $"https://{hostInfo.Hostname}";
        }

        // A new client is made for each call and is disposed in the finally block, also when a
        // request or stub lookup throws.
        var client = new RedfishClient(baseAddress, hostInfo.Username, hostInfo.Password);

        try 
        {
            Stopwatch? stopWatch = null;
            if (extLogging) 
            {
                stopWatch = new Stopwatch();
                stopWatch.Start();
            }

            JToken result;
            // Read mode never contacts the device. The string form of stubCommand is the key both
            // here and when saving in Write mode.
            if (_stubProps.Mode == StubMode.Read)
            {
                result = _stubService.ReadData(hostInfo, stubCommand.ToString());
            }
            else 
            {
                result = await ExecuteInternalAsync(command, client, extendedLogging, throwOnError);
                if (result == null) throw new VallalinException($"{hostInfo.Hostname} returned empty data", null);
            }

            if (_stubProps.Mode == StubMode.Write) 
            {
                _stubService.SaveData(hostInfo, stubCommand.ToString(), result);
            }

            // This check matters for Read mode, whose stub result is not checked above; live
            // results have already thrown on null.
            if (result == null)
            {
                throw new VallalinException($"{hostInfo.Hostname} returned empty data", null);
            }

            if (extLogging) 
            {
                stopWatch.Stop();
                Log.Debug($"JSON async request to '{hostInfo.Hostname}' for '{command}' by '{hostInfo.Protocol}' executed in {stopWatch.Elapsed.TotalSeconds} seconds");
                Log.Debug($"Result: {result}");
            }
        
            return result!;
        }
        finally
        {
            client?.Dispose();
        }
    }

    private async Task<JToken> ExecuteInternalAsync(RedfishCommand command, RedfishClient client, bool extendedLogging, bool throwOnError = false)
    {
        // Only GET commands with at least one link take the traversal path, and the method is
        // compared case-insensitively.
        if (command.Links?.Any() == true && command.Method.ToLowerInvariant() == "get")
        {
            return await ExecuteInternalUsingLinksAsync(command, client, extendedLogging);
        }

        // Only this path forwards throwOnError and the Etag; link traversal requests use the
        // method's default values.
        return await client.SendRequestAsync(command.Url, command.Method, command.Data, CancellationToken.None, throwOnError, command.Etag);
    }

    private async Task<JToken> ExecuteInternalUsingLinksAsync(RedfishCommand command, RedfishClient client, bool extendedLogging)
    {
        if (extendedLogging) Log.Debug($"Execute command using links, {command}");
        
        // urls holds the pages of the current level and starts with the command's own URL.
        var urls = new Queue<string>(new[] {command.Url});
        var links = new Queue<string>(command.Links!);
        var result = new JArray();
        var utils = new RedfishJsonUtils();
        var linkValues = new List<string>();
        
        // Each link is applied to one level. With links Members then Self, pass one GETs
        // command.Url and queues its Members values. Pass two GETs those pages and collects their
        // Self values; because no link remains, it GETs each of them into the result array.
        while (links.TryDequeue(out var link))
        {
            linkValues.Clear();
            while (urls.TryDequeue(out var url))
            {
                var json = await client.SendRequestAsync(url, command.Method, command.Data, CancellationToken.None);
                var values = utils.GetLinkValues(json, link);
                linkValues.AddRange(values);
            }
            
            if (links.Count == 0)
            {
                foreach (var url in linkValues)
                {
                    var json = await client.SendRequestAsync(url, command.Method, command.Data, CancellationToken.None);
                    result.Add(json);
                }
            }
            else 
            {
                linkValues.ForEach(v => urls.Enqueue(v));
            }
        }
        
        // The array is empty when no link values were found.
        return result;
    }
}
