/*
 * Reads and changes how long host events and host raw history data are kept, in hours. Each
 * duration is read from the settings repository under its own key, falling back to an app setting
 * or to 720 when no row exists. A save first reads the current value and stops if it is unchanged.
 * Otherwise it stores the new value, records a SettingsDataLifetimeChanged system event at Info
 * severity with the old and new hours, and publishes the new value on a Redis channel.
 */
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Settings;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.SystemEvent;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Threading.Tasks;
using SystemEventCode = Vallalin.Common.Enums.SystemEventCode;
using SystemEventDataLifetimeChanged = Vallalin.Common.Enums.SystemEventDataLifetimeChanged;
using SystemEventSeverity = Vallalin.Common.Enums.SystemEventSeverity;

namespace Vallalin.SharedLogic.Services
{
    public class HostEventDurationService
    {
        private readonly SettingsRepository _settingsRepository;
        private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
        private readonly SystemEventProcessor _systemEventProcessor;
        private readonly RedisPubSubRepository _redisPubSubRepository;

        public HostEventDurationService(
            SettingsRepository settingsRepository,
            SystemEventMessageBuilder systemEventMessageBuilder,
            SystemEventProcessor systemEventProcessor,
            RedisPubSubRepository redisPubSubRepository)
        {
            _settingsRepository = settingsRepository;
            _systemEventMessageBuilder = systemEventMessageBuilder;
            _systemEventProcessor = systemEventProcessor;
            _redisPubSubRepository = redisPubSubRepository;
        }

        /// <summary>
        /// Fallback for the event duration when no settings row exists: the
        /// HostEventDurationInHours app setting if present, else 720 hours. A present but
        /// non-integer value makes int.Parse throw during type initialization, on first use of the
        /// class.
        /// </summary>
        private static readonly int HostEventDurationInHours =
            ConfigurationManager.AppSettings["HostEventDurationInHours"] != null
                ? int.Parse(ConfigurationManager.AppSettings["HostEventDurationInHours"])
                : 720;

        /// <summary>
        /// Same fallback scheme for raw history data, read from HostHistDataDurationInHours.
        /// </summary>
        private static readonly int HostHistDataDurationInHours =
            ConfigurationManager.AppSettings["HostHistDataDurationInHours"] != null
                ? int.Parse(ConfigurationManager.AppSettings["HostHistDataDurationInHours"])
                : 720;

        /// <summary>
        /// Settings keys under which the two durations are stored; GetDurationImpl compares against
        /// HOST_EVENTS_DURATION to choose its fallback.
        /// </summary>
        public static readonly string HOST_EVENTS_DURATION = "host_events_duration";
        public static readonly string RAW_DATA_DURATION = "raw_data_duration";

        public async Task<int> GetDurationRawData()
        {
            return await GetDurationImpl(RAW_DATA_DURATION);
        }

        public async Task<int> GetDurationEvent()
        {
            return await GetDurationImpl(HOST_EVENTS_DURATION);
        }

        /// <summary>
        /// A stored row wins over configuration, and its Value is parsed as an integer. Without a
        /// row, any key other than HOST_EVENTS_DURATION gets the raw-data fallback.
        /// </summary>
        private async Task<int> GetDurationImpl(string key)
        {
            var entity = await _settingsRepository.Get(key);

            if (entity != null)
            {
                return int.Parse(entity.Value);
            }

            return key == HOST_EVENTS_DURATION ? HostEventDurationInHours : HostHistDataDurationInHours;
        }

        public async Task SaveDurationRawData(int duration, int userId, string userIpAddress)
        {
            // The previous value, from storage or the configured fallback, is used both to skip
            // no-op saves and as {oldValue} in the audit text.
            var prevDuration = await GetDurationRawData().ConfigureAwait(false);

            // Example: with no row and no app setting the previous value is 720, so saving 720
            // returns here without storing, auditing or publishing.
            if (prevDuration == duration)
            {
                // insignificant update
                return;
            }

            var entity = new Dal.DB.Entities.SettingsEntity
            {
                Key = RAW_DATA_DURATION,
                Value = duration.ToString(),
            };

            await _settingsRepository.Save(entity).ConfigureAwait(false);

            // The audit text gives the durations in hours, as they are stored.
            var templateValueDict = new Dictionary<string, string>
            {
                { "{oldValue}", prevDuration.ToString(CultureInfo.InvariantCulture) },
                { "{newValue}", duration.ToString(CultureInfo.InvariantCulture) },
            };
            // The raw-data path tags the change as LifetimeHostHistoryData, and the template keys
            // are replaced by the two hour values.
            var subMessage = _systemEventMessageBuilder.BuildDataLifetimeChangedSubMessage(SystemEventDataLifetimeChanged.LifetimeHostHistoryData, templateValueDict);

            var message = _systemEventMessageBuilder.Build(SystemEventCode.SettingsDataLifetimeChanged, new List<string>()
            {
                subMessage
            });

            // The built message supplies the event's name and description; the user id and IP
            // address record who made the change.
            await _systemEventProcessor.Process(
                SystemEventCode.SettingsDataLifetimeChanged,
                message.Name,
                message.Description,
                SystemEventSeverity.Info,
                userId,
                userIpAddress).ConfigureAwait(false);

            // Published last, after both the save and the audit event have completed.
            _redisPubSubRepository.Pub(DataLifetimeRedisNotificationChannels.HostHistDataLifetimeChanged, duration);
        }

        public async Task SaveDurationEvent(int duration, int userId, string userIpAddress)
        {
            var prevDuration = await GetDurationEvent().ConfigureAwait(false);

            if (duration == prevDuration)
            {
                // insignificant update
                return;
            }

            var entity = new Dal.DB.Entities.SettingsEntity
            {
                Key = HOST_EVENTS_DURATION,
                Value = duration.ToString(),
            };

            var templateValueDict = new Dictionary<string, string>
            {
                { "{oldValue}", prevDuration.ToString(CultureInfo.InvariantCulture) },
                { "{newValue}", duration.ToString(CultureInfo.InvariantCulture) },
            };
            // Same audit text as the raw-data path, but tagged LifetimeEventHistoryData.
            var subMessage =
                _systemEventMessageBuilder.BuildDataLifetimeChangedSubMessage(
                    SystemEventDataLifetimeChanged.LifetimeEventHistoryData,
                    templateValueDict);

            var message = _systemEventMessageBuilder.Build(SystemEventCode.SettingsDataLifetimeChanged, new List<string>()
            {
                subMessage,
            });

            await _systemEventProcessor.Process(
                SystemEventCode.SettingsDataLifetimeChanged,
                message.Name,
                message.Description,
                SystemEventSeverity.Info,
                userId,
                userIpAddress).ConfigureAwait(false);

            // Here the save comes after the audit event, the reverse of the raw-data path. If
            // Process throws, the new value is not stored and nothing is published.
            await _settingsRepository.Save(entity).ConfigureAwait(false);

            _redisPubSubRepository.Pub(DataLifetimeRedisNotificationChannels.HostEventDataLifetimeChanged, duration);
        }
    }
}
