using Vallalin.Common.Logging;
using Vallalin.Common.Services;
using Vallalin.Common.Services.Config;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.SharedLogic.Services.Stubs;
using Newtonsoft.Json.Linq;

namespace Vallalin.SharedLogic.Polling.Runners;

/// <summary>
/// Runs a Raidix API command, or replays and records it per host and stub command through the
/// stub service depending on the stub mode.
/// </summary>
public class RaidixRunner : IRaidixRunner
{
    private readonly StubProperties _stubProps;
    private readonly RaidixStubService _stubService;
    private readonly bool _configExtendedLogging;

    public RaidixRunner(ConfigService configService, RaidixStubService stubService)
    {
        _stubProps = configService.StubProps;
        _stubService = stubService;
        _configExtendedLogging = ExtendedLogging.GetExtendedLogging();
    }

    /// <summary>
    /// Unlike the other runners, stubCommand comes before command here; swapping them sends the
    /// stub key to the device.
    /// </summary>
    public JToken Execute(HostInfo hostInfo, string stubCommand, bool ignoreCache, string command, bool extendedLogging = false)
    {
        var result = _stubProps.Mode == StubMode.Read
            ? _stubService.ReadData(hostInfo, stubCommand)
            : CreateClient(hostInfo, extendedLogging).RequestCommand(command);
        // Execute and ExecuteAsync share the Read and Write rules; only the client call differs.
        return Record(hostInfo, stubCommand, result);
    }

    public async Task<JToken> ExecuteAsync(HostInfo hostInfo, string stubCommand, bool ignoreCache, string command, bool extendedLogging = false)
    {
        var result = _stubProps.Mode == StubMode.Read
            ? _stubService.ReadData(hostInfo, stubCommand)
            : await CreateClient(hostInfo, extendedLogging).RequestCommandAsync(command);
        return Record(hostInfo, stubCommand, result);
    }

    /// <summary>
    /// Builds a new client per call; extended logging is on if either this call or the config asks
    /// for it.
    /// </summary>
    private RaidixClient CreateClient(HostInfo hostInfo, bool extendedLogging) =>
        new(hostInfo.Hostname, hostInfo.Username, hostInfo.Password, extendedLogging || _configExtendedLogging);

    /// <summary>
    /// Returns its input unchanged, so both Execute variants can return the call directly.
    /// </summary>
    private JToken Record(HostInfo hostInfo, string stubCommand, JToken result)
    {
        if (_stubProps.Mode == StubMode.Write)
        {
            _stubService.SaveData(hostInfo, stubCommand, result);
        }
        return result;
    }
}
