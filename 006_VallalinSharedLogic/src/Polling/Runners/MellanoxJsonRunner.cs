using Vallalin.Common.Logging;
using Vallalin.Common.Mellanox;
using Vallalin.Common.Services.Config;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.SharedLogic.Services.Stubs;
using log4net;
using Newtonsoft.Json.Linq;

namespace Vallalin.SharedLogic.Polling.Runners;

/// <summary>
/// Runs one JSON API command over a fresh login session, or replays and records it per host and
/// stub command through the stub service depending on the stub mode.
/// </summary>
public class MellanoxJsonRunner : IMellanoxJsonRunner
{
    private readonly StubProperties _stubProps;
    private readonly MellanoxJsonStubService _stubService;
    private readonly bool _configExtendedLogging;
    private readonly ILog _log = LogManager.GetLogger(typeof(MellanoxJsonRunner));

    public MellanoxJsonRunner(ConfigService configService, MellanoxJsonStubService stubService)
    {
        _stubProps = configService.StubProps;
        _stubService = stubService;
        _configExtendedLogging = ExtendedLogging.GetExtendedLogging();
    }

    public async Task<JToken> ExecuteAsync(HostInfo hostInfo, string command, string stubCommand, bool ignoreCache, bool extendedLogging = false)
    {
        JToken result;
        // In Read mode no device is contacted; the reply comes only from the stub recorded for
        // this host and stubCommand.
        if (_stubProps.Mode == StubMode.Read)
        {
            result = _stubService.ReadData(hostInfo, stubCommand);
        }
        else
        {
            var client = new MellanoxJsonApiClient(hostInfo.Hostname, hostInfo.Protocol, extendedLogging || _configExtendedLogging);
            // Login sits before the try, so if it throws no logout is attempted.
            await client.LoginAsync(hostInfo.Username, hostInfo.Password);
            try
            {
                result = await client.RequestCommandAsync(client.MakerRequestPayload(command));
            }
            finally
            {
                // Runs even when the request throws; a logout failure is only logged, so the
                // request's result or exception still comes through.
                await MellanoxXmlRunner.LogoutAsync(client.LogoutAsync, hostInfo, _log);
            }
        }

        // Records under stubCommand, not command, so a later Read run with the same stubCommand
        // replays this live reply.
        if (_stubProps.Mode == StubMode.Write)
        {
            _stubService.SaveData(hostInfo, stubCommand, result);
        }

        return result;
    }
}
