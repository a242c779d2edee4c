using Vallalin.Common.Logging;
using Vallalin.Common.NetAppFas;
using Vallalin.Common.Services.Config;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.SharedLogic.Services.Stubs;
using Newtonsoft.Json.Linq;

namespace Vallalin.SharedLogic.Polling.Runners;

/// <summary>
/// Runs a NetApp FAS REST command, or replays and records it per host and stub command through the
/// stub service depending on the stub mode.
/// </summary>
public class NetAppFasRunner : INetAppFasRunner
{
    private readonly StubProperties _stubProps;
    private readonly NetAppFasStubService _stubService;
    private readonly bool _configExtendedLogging;

    public NetAppFasRunner(ConfigService configService, NetAppFasStubService stubService)
    {
        _stubProps = configService.StubProps;
        _stubService = stubService;
        _configExtendedLogging = ExtendedLogging.GetExtendedLogging();
    }

    public async Task<JToken> ExecuteAsync(HostInfo hostInfo, string command, string stubCommand, bool ignoreCache, bool extendedLogging = false)
    {
        // In Read mode no client is built. Otherwise each call builds a new client, which takes
        // the credentials in its constructor.
        var result = _stubProps.Mode == StubMode.Read
            ? _stubService.ReadData(hostInfo, stubCommand)
            : await new NetAppFasApiClient(hostInfo.Hostname, hostInfo.Protocol, hostInfo.Username, hostInfo.Password,
                extendedLogging || _configExtendedLogging).RequestCommandAsync(command);

        // Records the live reply under stubCommand, the key a later Read run looks up.
        if (_stubProps.Mode == StubMode.Write)
        {
            _stubService.SaveData(hostInfo, stubCommand, result);
        }

        return result;
    }
}
