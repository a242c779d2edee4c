using Vallalin.Common.NetApp;
using Vallalin.Common.Services.Config;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.SharedLogic.Services.Stubs;

namespace Vallalin.SharedLogic.Polling.Runners;

/// <summary>
/// Reads a NetApp storage system through its web service, or replays and records the raw replies
/// per host and subsystem ("system", "drives", "events", or the command of RequestAny) through the
/// stub service depending on the stub mode.
/// </summary>
public class NetAppRunner : INetAppRunner
{
    private readonly StubProperties _stubProps;
    private readonly NetAppStubsService _stubService;

    public NetAppRunner(ConfigService configService, NetAppStubsService stubService)
    {
        _stubProps = configService.StubProps;
        _stubService = stubService;
    }

    public async Task<StorageSystemInfo> RequestSystemAsync(HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false)
    {
        // The client is built even in Read mode because parsing goes through it; only its login
        // and read are skipped.
        var client = CreateClient(hostInfo);
        return client.ParseReadSystemInfo(await ReadRawAsync(hostInfo, client, "system", c => c.ReadSystemInfoRawAsync()));
    }

    public async Task<SystemDrivesInfo> RequestDrivesAsync(HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false)
    {
        var client = CreateClient(hostInfo);
        return client.ParseDrivesInfo(await ReadRawAsync(hostInfo, client, "drives", c => c.ReadDrivesInfoRawAsync()));
    }

    public async Task<List<NetappEventInfo>> RequestEventsAsync(HostInfo hostInfo, bool ignoreCache, int lastEvent = 0, bool extendedLogging = false)
    {
        var client = CreateClient(hostInfo);
        // lastEvent only reaches a live read; in Read mode the recorded "events" reply is returned
        // whatever lastEvent is.
        return client.ParseReadEvents(await ReadRawAsync(hostInfo, client, "events", c => c.ReadEventsRawAsync(lastEvent)));
    }

    public async Task<AnyInfo> RequestAny(HostInfo hostInfo, string anyCommand, bool ignoreCache, bool extendedLogging = false)
    {
        var client = CreateClient(hostInfo);
        // The stub key then holds no '/' or '?', e.g. "a/b?c" becomes "a_slash_b_question_c"; the
        // raw anyCommand still goes to the device.
        var subsystem = anyCommand.Replace("/", "_slash_").Replace("?", "_question_");
        return client.ParseAnyInfo(await ReadRawAsync(hostInfo, client, subsystem, c => c.ReadAnyInfoAsync(anyCommand)));
    }

    private static NetAppWebServiceClient CreateClient(HostInfo hostInfo) =>
        new(hostInfo.Protocol, hostInfo.Hostname, hostInfo.NetappSystemId, hostInfo.Username, hostInfo.Password);

    /// <summary>
    /// Stubs hold the raw text, not parsed objects, so replayed data goes through the same Parse
    /// methods as live data.
    /// </summary>
    private async Task<string> ReadRawAsync(HostInfo hostInfo, NetAppWebServiceClient client, string subsystem,
        Func<NetAppWebServiceClient, Task<string>> read)
    {
        string result;
        if (_stubProps.Mode == StubMode.Read)
        {
            result = _stubService.ReadData(hostInfo, subsystem);
        }
        else
        {
            // Login happens only on the live path, right before the read on the same client.
            await client.LoginAsync();
            result = await read(client);
        }

        if (_stubProps.Mode == StubMode.Write)
        {
            // The raw text is saved before the caller parses it, so a reply that fails to parse is
            // still recorded.
            _stubService.SaveData(hostInfo, subsystem, result);
        }

        return result;
    }
}
