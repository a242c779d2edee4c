/*
 * Spreads a new log-file maximum age to processes over a Redis pub/sub channel: Update publishes
 * the number, and each process that has called Run applies received values to the static
 * rolling-file appender setting.
 */
using Vallalin.Dal.Redis.Repositories;

namespace Vallalin.SharedLogic.Services.SystemLogSettings
{
    public class SystemLogSettingsUpdaterService
    {
        private const string SystemLogSettingsUpdater = "SystemLogSettingsUpdater";
        private readonly RedisPubSubRepository _redisPubSubRepository;

        public SystemLogSettingsUpdaterService(RedisPubSubRepository redisPubSubRepository)
        {
            _redisPubSubRepository = redisPubSubRepository;
        }

        public void Run()
        {
            // A process that never calls Run keeps its old setting, even when it publishes the
            // change itself.
            _redisPubSubRepository.Sub<int>(SystemLogSettingsUpdater, OnSettingsUpdated);
        }

        public void Update(int value)
        {
            _redisPubSubRepository.Pub(SystemLogSettingsUpdater, value);
        }

        private void OnSettingsUpdated(int value)
        {
            Common.Logging.log4net.Appenders.RollingFileAppenderConfig.MaxAgeInHours = value;
        }
    }
}
