/*
 * Subscribes to the Redis channel for host reference configuration updates and reprocesses each
 * host id it receives, outside the timer schedule. The handler loads the host's state JSON from
 * Redis and the host record. It then calls ProcessData with both and true.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.SharedLogic.Services;
using log4net;
using Newtonsoft.Json.Linq;

namespace QuasaVo.Processor.Services
{
    internal class HostDataProcessorSpyService
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(HostDataProcessorSpyService));
        private readonly RedisPubSubRepository _redisPubSubRepository;
        private readonly HostDataProcessor _hostDataProcessor;
        private readonly HostService _hostService;
        private readonly StateJsonRedisRepository _stateJsonRedisRepository;

        public HostDataProcessorSpyService(RedisPubSubRepository redisPubSubRepository,
            HostDataProcessor hostDataProcessor, HostService hostService, StateJsonRedisRepository stateJsonRedisRepository)
        {
            _redisPubSubRepository = redisPubSubRepository;
            _hostDataProcessor = hostDataProcessor;
            _hostService = hostService;
            _stateJsonRedisRepository = stateJsonRedisRepository;
        }

        public void Run()
        {
            _redisPubSubRepository.Sub<int>(HostRedisNotificationChannels.HostReferenceConfigurationUpdated,
                OnHostReferenceConfigurationChanged);
        }

        /// <summary>
        /// The subscription callback returns nothing, so the handler is async void. An exception
        /// escaping an async void method cannot be awaited by any caller and is rethrown on the
        /// synchronization context, which can end the process. That is why every failure is caught
        /// and logged here.
        /// </summary>
        private async void OnHostReferenceConfigurationChanged(int hostId)
        {
            try
            {
                JObject stateJson = await _stateJsonRedisRepository.GetStateJson(hostId)
                    .ConfigureAwait(continueOnCapturedContext: false);

                var host = await _hostService.GetHostById(hostId)
                    .ConfigureAwait(continueOnCapturedContext: false);

                await _hostDataProcessor.ProcessData(stateJson, host, true);
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }
    }
}
