/*
 * Sends a REST command to a host through a RestClient or serves it from stub storage, in sync and
 * async forms that follow the same steps. Outside Prod mode, the MD5 hash of the command text is
 * the stub key per hostname. Read mode therefore returns what Write mode saved for the same
 * hostname and command string. Extended logging comes from config or from the call, and it times
 * and logs the request.
 */
using Vallalin.Common.Exceptions;
using Vallalin.Common.Extensions;
using Vallalin.Common.Logging;
using Vallalin.Common.Services;
using Vallalin.Common.Services.Config;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.SharedLogic.Services.Stubs;
using log4net;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace Vallalin.SharedLogic.Polling.Runners
{
    public class RestRunner : IRestRunner
    {
        private readonly StubProperties _stubProps;
        private readonly RestStubService _stubService;
        private bool _configExtendedLogging;

        protected readonly ILog Log = LogManager.GetLogger(typeof(RestRunner));

        public RestRunner(ConfigService configService, RestStubService stubService)
        {
            _stubProps = configService.StubProps;
            _stubService = stubService;
            _configExtendedLogging = ExtendedLogging.GetExtendedLogging();
        }

        public JToken Execute(string hostname, string username, string password, string protocol, bool ignoreCache,
            string command, int hostId, string method, bool extendedLogging = false)
        {
            var extLogging = extendedLogging || _configExtendedLogging;
            // The client is built even in Read mode, where it is never used.
            var client = new RestClient(hostname, protocol, username, password, extLogging);

            Stopwatch? stopWatch = null;
            if (extLogging)
            {
                stopWatch = new Stopwatch();
                stopWatch.Start();
            }

            // Prod mode neither reads nor writes stubs, so the hash stays null there.
            string? hash = null;
            if (_stubProps.Mode != StubMode.Prod)
            {
                hash = command.CreateMd5Hash();
            }

            JToken result;
            if (_stubProps.Mode == StubMode.Read)
            {
                // The hash is non-null here because Read mode is not Prod.
                result = _stubService.ReadData(hostname, hash!);
            }
            else
            {
                result = client.RequestCommand(command, method);
            }

            // Write mode sends the live request above and records its result, so a later Read run
            // with the same hostname and command gets it back.
            if (_stubProps.Mode == StubMode.Write)
            {
                _stubService.SaveData(hostname, hash, result);
            }

            if (extLogging)
            {
                // The stopwatch is set whenever extLogging is true, since the same flag started
                // it.
                stopWatch!.Stop();
                Log.Debug($"request to '{hostname}' for '{command}' executed in {stopWatch.Elapsed.TotalSeconds} seconds");
            }

            return result;
        }

        /// <summary>
        /// Follows the same steps as Execute. It throws VallalinException when the live request
        /// returns null, before anything is saved, and it also logs the result body.
        /// </summary>
        public async Task<JToken> ExecuteAsync(string hostname, string username, string password, string protocol, 
            bool ignoreCache, string command, int hostId, string method, bool extendedLogging = false)
        {
            var extLogging = extendedLogging || _configExtendedLogging;
            var client = new RestClient(hostname, protocol, username, password, extLogging);

            Stopwatch? stopWatch = null;
            if (extLogging)
            {
                stopWatch = new Stopwatch();
                stopWatch.Start();
            }

            string? hash = null;
            if (_stubProps.Mode != StubMode.Prod)
            {
                hash = command.CreateMd5Hash();
            }

            JToken result;
            if (_stubProps.Mode == StubMode.Read)
            {
                result = _stubService.ReadData(hostname, hash!);
            }
            else
            {
                Log.Debug($"Successfully connected to {hostname}");
                result = await client.RequestCommandAsync(command, method);
                if (result == null) throw new VallalinException($"{hostname} returned empty data", null);
            }

            if (_stubProps.Mode == StubMode.Write)
            {
                _stubService.SaveData(hostname, hash, result);
            }

            if (extLogging)
            {
                stopWatch!.Stop();
                Log.Debug($"async request to '{hostname}' for '{command}' by '{protocol}' executed in {stopWatch.Elapsed.TotalSeconds} seconds");
                Log.Debug($"Result: {result}");
            }

            return result!;
        }
    }
}
