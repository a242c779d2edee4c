using Vallalin.Common.Logging;
using Vallalin.Common.Mellanox;
using Vallalin.Common.Services.Config;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.SharedLogic.Services.Stubs;
using log4net;

namespace Vallalin.SharedLogic.Polling.Runners;

/// <summary>
/// Sends one xtree request per call over a fresh login session, or replays and records the reply
/// per host through the stub service depending on the stub mode.
/// </summary>
public class MellanoxXmlRunner : IMellanoxXmlRunner
{
    private readonly StubProperties _stubProps;
    private readonly MellanoxXmlStubService _stubService;
    private readonly bool _configExtendedLogging;
    private readonly ILog _log = LogManager.GetLogger(typeof(MellanoxXmlRunner));

    public MellanoxXmlRunner(ConfigService configService, MellanoxXmlStubService stubService)
    {
        _stubProps = configService.StubProps;
        _stubService = stubService;
        _configExtendedLogging = ExtendedLogging.GetExtendedLogging();
    }

    public async Task<MellanoxApiResponseItem[]> ExecuteAsync(HostInfo hostInfo, bool ignoreCache, MellanoxApiRequestItem[] requestItems = null, bool extendedLogging = false)
    {
        MellanoxApiResponseItem[] result;
        if (_stubProps.Mode == StubMode.Read)
        {
            result = _stubService.ReadData(hostInfo);
        }
        else
        {
            var client = new MellanoxXmlApiClient(hostInfo.Hostname, hostInfo.Protocol, extendedLogging || _configExtendedLogging);
            await client.LoginAsync(hostInfo.Username, hostInfo.Password);
            try
            {
                result = await client.RequestXtreeAsync(client.MakerXtreePayload(requestItems ?? Array.Empty<MellanoxApiRequestItem>()));
            }
            finally
            {
                await LogoutAsync(client.LogoutAsync, hostInfo, _log);
            }
        }

        if (_stubProps.Mode == StubMode.Write)
        {
            _stubService.SaveData(hostInfo, result);
        }

        return result;
    }

    /// <summary>
    /// A failed logout is logged only, so it does not hide the reply or the error of the request.
    /// </summary>
    internal static async Task LogoutAsync(Func<Task> logout, HostInfo hostInfo, ILog log)
    {
        try
        {
            await logout();
        }
        catch (Exception e)
        {
            log.Warn($"logout from {hostInfo.Hostname} failed: {e.Message}");
        }
    }
}
