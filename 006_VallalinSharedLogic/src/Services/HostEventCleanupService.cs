/*
 * Removes old host events. At startup it subscribes to data lifetime changes and passes the set of
 * existing host ids to the repository cleanup. Each later lifetime change deletes events older
 * than the published number of hours.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostEvent;

namespace Vallalin.SharedLogic.Services
{
    public class HostEventCleanupService
    {
        private readonly HostEventRepository _hostEventRepository;
        private readonly RedisPubSubRepository _redisPubSubRepository;
        private readonly HostRepository _hostRepository;
        private readonly ILog _log = LogManager.GetLogger(typeof(HostEventCleanupService));

        public HostEventCleanupService(HostEventRepository hostEventRepository, RedisPubSubRepository redisPubSubRepository, HostRepository hostRepository)
        {
            _hostEventRepository = hostEventRepository;
            _redisPubSubRepository = redisPubSubRepository;
            _hostRepository = hostRepository;
        }

        public async Task Run()
        {
            _redisPubSubRepository.Sub<int>(DataLifetimeRedisNotificationChannels.HostEventDataLifetimeChanged, OnHostEventDataLifetimeChanged);
            var hosts = await _hostRepository.GetAll().ConfigureAwait(false);
            // With no hosts the id-based cleanup is skipped, but the subscription above stays
            // registered.
            if (hosts.Count == 0) return;
            var hostIds = hosts.Select(x => x.Id).ToHashSet();
            await _hostEventRepository.Cleanup(hostIds);
        }

        /// <summary>
        /// As an async void handler it catches and logs every exception itself. Example: hours=24
        /// received at 10:00 UTC gives a cutoff of 10:00 UTC the previous day.
        /// </summary>
        private async void OnHostEventDataLifetimeChanged(int hours)
        {
            try
            {
                var utcNow = DateTime.UtcNow;
                var timestamp = utcNow.Subtract(TimeSpan.FromHours(hours));
                await _hostEventRepository.Cleanup(timestamp).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _log.Error($"Unhandled exception in {nameof(HostEventCleanupService)}.{nameof(OnHostEventDataLifetimeChanged)}", e);
            }
        }
    }
}
