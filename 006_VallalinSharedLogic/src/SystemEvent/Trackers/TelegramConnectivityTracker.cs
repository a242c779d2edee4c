/*
 * Periodically checks the configured Telegram bot through TelegramBotChecker and records
 * TelegramConnectionFail or TelegramConnectionRestore system events when its state has changed and
 * the change has lasted. Bot settings are loaded from TelegramBotSettingsService into
 * _cachedTelegramSettings. They are reloaded after a Redis settings-changed message or a database
 * restore message clears that cache. On each tick the check result, the failure-streak start in
 * _telegramFailTime and the latest stored Telegram event together decide whether an event is due.
 * Dispose detaches and stops the timer.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Extensions;
using Vallalin.Common.Threading;
using Vallalin.Common.Utils;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.SystemEvent;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.Services.Telegram;

namespace Vallalin.SharedLogic.SystemEvent.Trackers
{
    public class TelegramConnectivityTracker : IDisposable
    {
        private readonly ISystemEventRepository _systemEventRepository;
        private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
        private readonly SystemEventProcessor _systemEventProcessor;
        private readonly TelegramBotSettingsService _telegramBotSettingsService;
        private readonly SequentialTimer _timer;

        /// <summary>
        /// Null forces a reload on the next tick. The Redis handlers set it back to null.
        /// </summary>
        private TelegramBotSettingsModel? _cachedTelegramSettings;

        /// <summary>
        /// Default 30 minutes. A failure streak must be older than this before
        /// TelegramConnectionFail is written.
        /// </summary>
        private static readonly TimeSpan TelegramFailTimeout = ConfigurationManager
                .AppSettings["TelegramFailSystemEventTimeoutInMinutes"] != null
            ? TimeSpan.FromMinutes(
                int.Parse(ConfigurationManager
                    .AppSettings["TelegramFailSystemEventTimeoutInMinutes"]))
            : TimeSpan.FromMinutes(30);

        /// <summary>
        /// Default 30 minutes, counted from the start of the failure streak rather than from the
        /// first successful check.
        /// </summary>
        private static readonly TimeSpan TelegramRestoreTimeout = ConfigurationManager
                .AppSettings["TelegramRestoreSystemEventTimeoutInMinutes"] != null
            ? TimeSpan.FromMinutes(
                int.Parse(ConfigurationManager
                    .AppSettings["TelegramRestoreSystemEventTimeoutInMinutes"]))
            : TimeSpan.FromMinutes(30);

        private static readonly TimeSpan TelegramCheckInternal = ConfigurationManager
                .AppSettings["TelegramCheckIntervalInMinutes"] != null
            ? TimeSpan.FromMinutes(
                int.Parse(ConfigurationManager
                    .AppSettings["TelegramCheckIntervalInMinutes"]))
            : TimeSpan.FromMinutes(5);

        /// <summary>
        /// Start of the current failure streak. It is kept across consecutive failures and cleared
        /// after a restore is recorded.
        /// </summary>
        private DateTime? _telegramFailTime = null;
        /// <summary>
        /// Time of the last successful check. It is compared with the streak start to tell whether
        /// a failure follows a success.
        /// </summary>
        private DateTime? _telegramOkTime = null;

        public TelegramConnectivityTracker(
            ISystemEventRepository systemEventRepository,
            Vallalin.Dal.TextTemplates.SystemEvents.SystemEventMessageBuilder systemEventMessageBuilder,
            SystemEventProcessor systemEventProcessor,
            TelegramBotSettingsService telegramBotSettingsService,
            RedisPubSubRepository redisPubSubRepository)
        {
            _systemEventRepository = systemEventRepository;
            _systemEventMessageBuilder = systemEventMessageBuilder;
            _systemEventProcessor = systemEventProcessor;
            _telegramBotSettingsService = telegramBotSettingsService;

            redisPubSubRepository.Sub<string>(TelegramSettingsNotificationChannels.SettingsChanged, OnTelegramSettingsChanged);
            redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.BackupRestore, OnBackupRestore);

            _timer = new SequentialTimer();
            _timer.Tick += OnTimerTick;
            _timer.ChangeTimeout(TelegramCheckInternal);
        }

        public void Dispose()
        {
            _timer.Tick -= OnTimerTick;
            _timer.ChangeTimeout(Timeout.InfiniteTimeSpan);
            _timer.Dispose();
        }

        private async Task OnTimerTick(SequentialTimer arg)
        {
            TelegramBotSettingsModel settings = await GetTelegramSettings().ConfigureAwait(false);
            if (settings.EnableTelegram)
            {
                // Only a token is required; the proxy URL is passed through as it is. With an
                // empty token nothing is checked or recorded.
                if (!string.IsNullOrEmpty(settings.Token))
                {
                    var telegramIsOk = true;
                    try
                    {
                        // Any exception from the check counts as a failure. A success stamps
                        // _telegramOkTime.
                        await TelegramBotChecker.Check(settings.Token, settings.ProxyUrl);
                        _telegramOkTime = DateTime.Now;
                    }
                    catch (Exception)
                    {
                        telegramIsOk = false;
                        
                        // Keeps the first failure time across consecutive failures. The streak
                        // restarts only when a success came after it.
                        if (! _telegramFailTime.HasValue || (_telegramOkTime.HasValue && _telegramOkTime.Value > _telegramFailTime))
                        {
                            _telegramFailTime = DateTime.Now;
                        }
                    }

                    SystemEventEntity? latestTelegramEvent = await _systemEventRepository.GetLatest(new System.Collections.Generic.HashSet<SystemEventCode>
                    {
                        SystemEventCode.TelegramConnectionFail,
                        SystemEventCode.TelegramConnectionRestore
                    }).ConfigureAwait(false);

                    // No stored event is treated as a previous OK state, so a first failure can
                    // still be reported.
                    var telegramWasOk = latestTelegramEvent == null || latestTelegramEvent.GetCode() == SystemEventCode.TelegramConnectionRestore;
                    if (telegramWasOk && !telegramIsOk)
                    {
                        // If ticks arrive every 5 minutes after a first failure at 12:00, the
                        // elapsed time reaches 30 minutes at 12:30. That is not above the timeout,
                        // so the fail event is written at 12:35, provided the checks are still
                        // failing.
                        if (DateTime.Now - _telegramFailTime > TelegramFailTimeout)
                        {
                            Vallalin.Dal.TextTemplates.SystemEvents.SystemEventMessage message = _systemEventMessageBuilder.Build(SystemEventCode.TelegramConnectionFail);
                            await _systemEventProcessor.Process(
                                SystemEventCode.TelegramConnectionFail,
                                message.Name,
                                message.Description,
                                SystemEventSeverity.Error).ConfigureAwait(false);
                        }
                    }
                    else if (!telegramWasOk && telegramIsOk)
                    {
                        // Restore is written at once if no streak start is known. Otherwise it
                        // waits until the streak began more than TelegramRestoreTimeout ago: a
                        // failure from 12:00 that recovers at 12:10 is reported only on a tick
                        // after 12:30.
                        if (!_telegramFailTime.HasValue || (DateTime.Now - _telegramFailTime > TelegramRestoreTimeout))
                        {
                            Vallalin.Dal.TextTemplates.SystemEvents.SystemEventMessage message = _systemEventMessageBuilder.Build(SystemEventCode.TelegramConnectionRestore);
                            await _systemEventProcessor.Process(
                                SystemEventCode.TelegramConnectionRestore,
                                message.Name,
                                message.Description,
                                SystemEventSeverity.Info).ConfigureAwait(false);

                            // Clearing the streak start makes a later failure begin a fresh
                            // streak.
                            _telegramFailTime = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the settings only when the cache is empty and reuses them on later ticks.
        /// </summary>
        private async ValueTask<TelegramBotSettingsModel> GetTelegramSettings()
        {
            if (_cachedTelegramSettings == null)
            {
                TelegramBotSettingsModel settings = await _telegramBotSettingsService.GetSettings().ConfigureAwait(false);
                Interlocked.Exchange(ref _cachedTelegramSettings, settings);
            }

            return _cachedTelegramSettings;
        }

        private void OnTelegramSettingsChanged(string _)
        {
            Interlocked.Exchange(ref _cachedTelegramSettings, null);
        }

        /// <summary>
        /// The message is parsed case-insensitively as a BackupType. Only the DB value clears the
        /// cache; null and unparseable messages are ignored.
        /// </summary>
        private void OnBackupRestore(string obj)
        {
            if (obj != null &&
                Enum.TryParse(typeof(BackupType), obj, ignoreCase: true, out var restoreType) &&
                restoreType is BackupType type &&
                type == BackupType.DB)
            {
                Interlocked.Exchange(ref _cachedTelegramSettings, null);
            }
        }
    }
}
