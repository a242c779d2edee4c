/*
 * Subscribes to the Redis TimeZoneChanged channel and, on each message, clears the time zone data
 * cached by TimeZoneInfo, so later reads of the local zone are loaded again from the system.
 */
using System;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;

namespace Vallalin.SharedLogic.Services
{
    public class TimeZoneCacheInvalidationService
    {
        private readonly RedisPubSubRepository _redisPubSubRepository;

        public TimeZoneCacheInvalidationService(RedisPubSubRepository redisPubSubRepository)
        {
            _redisPubSubRepository = redisPubSubRepository;
        }

        public void Run()
        {
            _redisPubSubRepository.Sub<string>(DateTimeRedisNotificationChannels.TimeZoneChanged, OnTimeZoneChanged);
        }

        /// <summary>
        /// The payload is ignored; any message on the channel clears the cache.
        /// </summary>
        private void OnTimeZoneChanged(string obj)
        {
            TimeZoneInfo.ClearCachedData();
        }
    }
}
