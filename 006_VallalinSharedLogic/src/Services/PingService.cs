/*
 * Reports whether a host answers ping, trying up to a configured number of attempts and stopping
 * at the first success. Depending on the configured stub mode, it either returns a recorded result
 * through the stub service without pinging or records the live result there.
 */
using Vallalin.Common.Exceptions;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.SharedLogic.Services.Stubs;
using log4net;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using static Vallalin.Common.Logging.ExtendedLogging;

namespace Vallalin.SharedLogic.Services;

public class PingService
{
    private ILog _log = LogManager.GetLogger(typeof(PingService));

    private readonly PingStubsService _pingStubService;
    private readonly PingProperties _pingProps;

    public StubProperties StubProps { get; }

    private readonly bool _extendedLogging;

    public PingService(ConfigService configService, PingStubsService pingStubService)
    {
        _pingStubService = pingStubService;

        _pingProps = configService.PingProps;
        StubProps = configService.StubProps;

        // Read once at construction, so the elapsed-time logging keeps that setting for the life
        // of the instance.
        _extendedLogging = GetExtendedLogging();
    }

    public async Task<bool> HostIsAvailable(string host, HostInfo hostInfo, Func<bool> isCancelled = null, int? count = default, int? timeoutInSeconds = default)
    {
        // Hostname is set on the clone rather than on the caller's object, and the clone is what
        // the stub service reads or saves.
        HostInfo hostInfoClone = hostInfo.Clone();
        hostInfoClone.Hostname = host;

        if (StubProps.Mode == StubMode.Read)
        {
            return _pingStubService.ReadData(hostInfoClone);
        }

        Stopwatch stopWatch = null;
        if (_extendedLogging)
        {
            stopWatch = new Stopwatch();
            stopWatch.Start();
        }

        // Arguments override the configuration. With 3 attempts and 2 seconds, up to three pings
        // are sent, each waiting at most 2000 ms. A count of zero or less sends none and returns
        // false.
        int cnt = count ?? _pingProps.AttemptsCount;
        int tinm = timeoutInSeconds ?? _pingProps.AttemptTimeoutInSeconds;

        bool result = false;
        int numberOfAttempts;

        using (var ping = new Ping())
        {
            for (numberOfAttempts = 0; numberOfAttempts < cnt; numberOfAttempts++)
            {
                // Cancellation is checked only before each attempt; a ping already sent runs until
                // it replies or times out.
                if (isCancelled != null && isCancelled())
                {
                    throw new VallalinCancelledException("cancelled");
                }
                var pingReply = await ping.SendPingAsync(host, tinm * 1000);
                if (pingReply.Status == IPStatus.Success)
                {
                    result = true;
                    // After the break, the counter holds the zero-based index of the successful
                    // attempt, so the log shows 0 when the first ping succeeds. Without success,
                    // it equals the attempt count.
                    break;
                }
            }
        }

        if (StubProps.Mode == StubMode.Write)
        {
            _pingStubService.SaveData(hostInfoClone, result);
        }

        if (_extendedLogging && stopWatch!=null)
        {
            stopWatch.Stop();
            _log.Debug($"Ping executed in {stopWatch.Elapsed.TotalSeconds} seconds for {host} in {numberOfAttempts}, result: {result} ");
            _log.Debug($"Result: {result}");
        }

        return result;
    }
}
