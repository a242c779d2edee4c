/*
 * Periodically tests the configured SMTP server by connecting and authenticating. It records
 * SmtpConnectionFail or SmtpConnectionRestore system events when the server has stayed
 * unreachable, or has been reachable again, long enough. Settings come from SmtpSettingsService
 * and are cached in _cachedSmtpSettings; Redis messages for settings changes and database restores
 * clear the cache, so the next tick reloads them. Each tick combines the live probe result, the
 * failure-streak start in _smtpFailTime and the latest stored SMTP event, so an event is written
 * only on a change of state and after its timeout.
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
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.SystemEvent;

using Vallalin.Dal.TextTemplates.SystemEvents;
using MailKit.Net.Smtp;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.SystemEvent.Trackers
{
    public class SmtpConnectivityTracker : IDisposable
    {
        private readonly ISystemEventRepository _systemEventRepository;
        private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
        private readonly SystemEventProcessor _systemEventProcessor;
        private readonly SmtpSettingsService _smtpSettingsService;
        private readonly SequentialTimer _timer;

        /// <summary>
        /// Null means the settings are loaded on the next tick. Both Redis handlers reset this
        /// field to null.
        /// </summary>
        private SmtpSettingsModel? _cachedSmtpSettings;

        /// <summary>
        /// A failure streak must be older than this, default 120 seconds and measured from
        /// _smtpFailTime, before SmtpConnectionFail is recorded.
        /// </summary>
        private static readonly TimeSpan SmtpFailTimeout = ConfigurationManager
                .AppSettings["SmtpFailSystemEventTimeoutInSeconds"] != null
            ? TimeSpan.FromSeconds(
                int.Parse(ConfigurationManager
                    .AppSettings["SmtpFailSystemEventTimeoutInSeconds"]))
            : TimeSpan.FromSeconds(120);

        /// <summary>
        /// Default 120 seconds. It is also measured from _smtpFailTime, that is, from when the
        /// failure began, not from when the server came back.
        /// </summary>
        private static readonly TimeSpan SmtpRestoreTimeout =
            ConfigurationManager.AppSettings["SmtpRestoreSystemEventTimeoutInSeconds"] != null
            ? TimeSpan.FromSeconds(
                int.Parse(ConfigurationManager
                    .AppSettings["SmtpRestoreSystemEventTimeoutInSeconds"]))
                : TimeSpan.FromSeconds(120);

        private static readonly TimeSpan SmtpCheckInternal = ConfigurationManager.AppSettings["SmtpCheckIntervalInSeconds"] != null
            ? TimeSpan.FromSeconds(int.Parse(ConfigurationManager.AppSettings["SmtpCheckIntervalInSeconds"]))
            : TimeSpan.FromSeconds(60);

        /// <summary>
        /// Start of the current failure streak. It is cleared only after a restore event has been
        /// written.
        /// </summary>
        private DateTime? _smtpFailTime = null;
        /// <summary>
        /// Time of the last successful probe. It shows whether a new failure follows a success.
        /// </summary>
        private DateTime? _smtpOkTime = null;

        public SmtpConnectivityTracker(
            ISystemEventRepository systemEventRepository,
            SystemEventMessageBuilder systemEventMessageBuilder,
            SystemEventProcessor systemEventProcessor,
            SmtpSettingsService smtpSettingsService,
            RedisPubSubRepository redisPubSubRepository)
        {
            _systemEventRepository = systemEventRepository;
            _systemEventMessageBuilder = systemEventMessageBuilder;
            _systemEventProcessor = systemEventProcessor;
            _smtpSettingsService = smtpSettingsService;

            // The handlers only clear the cache; GetSmtpSettings does the reloading lazily.
            redisPubSubRepository.Sub<string>(SmtpSettingsNotificationChannels.SettingsChanged, OnSmtpSettingsChanged);
            redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.BackupRestore, OnBackupRestore);

            _timer = new SequentialTimer();
            _timer.Tick += OnTimerTick;
            _timer.ChangeTimeout(SmtpCheckInternal);
        }

        public void Dispose()
        {
            _timer.Tick -= OnTimerTick;
            _timer.ChangeTimeout(Timeout.InfiniteTimeSpan);
            _timer.Dispose();
        }

        private async Task OnTimerTick(SequentialTimer arg)
        {
            SmtpSettingsModel settings = await GetSmtpSettings().ConfigureAwait(false);
            // If SMTP is disabled, or the address, port, username or password is missing, the tick
            // does nothing: no probe, no repository query and no event.
            if (settings.EnableSmtp)
            {
                if (!string.IsNullOrEmpty(settings.Address) && settings.Port != 0
                    && !string.IsNullOrEmpty(settings.Username)
                    && !string.IsNullOrEmpty(settings.Password))
                {
                    var smtpIsOk = true;
                    // A new client is created on each tick and disposed after the probe. Any
                    // exception from connecting, authenticating or disconnecting counts as a
                    // failure.
                    using (var client = new SmtpClient())
                    {
                        try
                        {
                            await client.ConnectAsync(settings.Address, settings.Port, settings.EnableSsl).ConfigureAwait(false);
                            await client.AuthenticateAsync(settings.Username, settings.Password).ConfigureAwait(false);

                            await client.DisconnectAsync(true).ConfigureAwait(false);

                            _smtpOkTime = DateTime.Now;
                        }
                        catch (Exception)
                        {
                            smtpIsOk = false;

                            // The streak start is set on the first failure, or on a failure that
                            // follows a later success. Consecutive failures keep the original time
                            // so the timeout can elapse.
                            if (!_smtpFailTime.HasValue || (_smtpOkTime.HasValue && _smtpOkTime.Value > _smtpFailTime))
                            {
                                _smtpFailTime = DateTime.Now;
                            }
                        }
                    }

                    SystemEventEntity? latestSmtpEvent = await _systemEventRepository.GetLatest(new System.Collections.Generic.HashSet<SystemEventCode>
                    {
                        SystemEventCode.SmtpConnectionFail,
                        SystemEventCode.SmtpConnectionRestore,
                    }).ConfigureAwait(false);

                    // If no event has been stored yet, the state counts as previously OK, so the
                    // first failure can still be reported.
                    var smtpWasOk = latestSmtpEvent == null || latestSmtpEvent.GetCode() == SystemEventCode.SmtpConnectionRestore;
                    if (smtpWasOk && !smtpIsOk)
                    {
                        // Example with defaults: failures at 10:00:00, 10:01:00 and 10:02:00 give
                        // 0, 60 and 120 seconds elapsed, none of them above 120. The event is
                        // therefore written on the next failing tick. After that the latest event
                        // is a fail, so this branch is not entered again.
                        if (DateTime.Now - _smtpFailTime > SmtpFailTimeout)
                        {
                            Vallalin.Dal.TextTemplates.SystemEvents.SystemEventMessage message = _systemEventMessageBuilder.Build(SystemEventCode.SmtpConnectionFail,
                                nameParameters: null,
                                new System.Collections.Generic.Dictionary<string, string> { { "{smtpServerAddress}", settings.Address } });
                            
                            await _systemEventProcessor.Process(
                                SystemEventCode.SmtpConnectionFail,
                                message.Name,
                                message.Description,
                                SystemEventSeverity.Error).ConfigureAwait(false);
                        }
                    }
                    else if (!smtpWasOk && smtpIsOk)
                    {
                        // With no streak start the restore is written at once. Otherwise it waits
                        // until the streak began more than SmtpRestoreTimeout ago.
                        if (!_smtpFailTime.HasValue || (DateTime.Now - _smtpFailTime > SmtpRestoreTimeout))
                        {
                            Vallalin.Dal.TextTemplates.SystemEvents.SystemEventMessage message = _systemEventMessageBuilder.Build(SystemEventCode.SmtpConnectionRestore,
                                nameParameters: null,
                                new System.Collections.Generic.Dictionary<string, string> { { "{smtpServerAddress}", settings.Address } });
                            
                            await _systemEventProcessor.Process(
                                SystemEventCode.SmtpConnectionRestore,
                                message.Name,
                                message.Description,
                                SystemEventSeverity.Info).ConfigureAwait(false);

                            // Clearing the streak start makes the next failure begin a fresh
                            // streak.
                            _smtpFailTime = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the settings only when the cache is empty and reuses them on later ticks.
        /// </summary>
        private async ValueTask<SmtpSettingsModel> GetSmtpSettings()
        {
            if (_cachedSmtpSettings == null)
            {
                SmtpSettingsModel settings = await _smtpSettingsService.GetSettings(true).ConfigureAwait(false);
                Interlocked.Exchange(ref _cachedSmtpSettings, settings);
            }

            return _cachedSmtpSettings;
        }

        private void OnSmtpSettingsChanged(string _)
        {
            Interlocked.Exchange(ref _cachedSmtpSettings, null);
        }

        /// <summary>
        /// The message is parsed case-insensitively as a BackupType. Null, unparseable and non-DB
        /// values leave the cache unchanged.
        /// </summary>
        private void OnBackupRestore(string obj)
        {
            if (obj != null &&
                Enum.TryParse(typeof(BackupType), obj, ignoreCase: true, out var restoreType) &&
                restoreType is BackupType type &&
                type == BackupType.DB)
            {
                Interlocked.Exchange(ref _cachedSmtpSettings, null);
            }
        }
    }
}
