/*
 * Holds the dynamic compensation retry timeout, stored as JSON under a fixed settings key and
 * cached in memory. GetSettings fills the cache on first use. Run subscribes to the Redis
 * channels, after which a settings-changed message or a settings backup restore clears the cache.
 * Updates are checked against the configured range, saved, optionally reported as a system event
 * and then published.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.Settings;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.SystemEvent;
using Newtonsoft.Json;

namespace Vallalin.SharedLogic.Services;

public class DynamicCompensationSettingsService
{
    private static readonly string DynamicCompensationSettingsKey = "DynamicCompensationSettings";

    private readonly SettingsRepository _settingsRepository;
    private readonly SystemEventProcessor _systemEventProcessor;
    private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
    private readonly RedisPubSubRepository _redisPubSubRepository;
    /// <summary>
    /// Null means not yet loaded; the field is swapped with Interlocked.Exchange both by loading
    /// and by the Redis callbacks.
    /// </summary>
    private DynamicCompensationSettingsWithRangeModel? _cachedSettings;

    public DynamicCompensationSettingsService(
        SettingsRepository settingsRepository,
        SystemEventProcessor systemEventProcessor,
        SystemEventMessageBuilder systemEventMessageBuilder,
        RedisPubSubRepository redisPubSubRepository)
    {
        _settingsRepository = settingsRepository;
        _systemEventProcessor = systemEventProcessor;
        _systemEventMessageBuilder = systemEventMessageBuilder;
        _redisPubSubRepository = redisPubSubRepository;
    }

    public void Run()
    {
        _redisPubSubRepository.Sub<string>(DynamicCompensationSettingsNotificationChannels.SettingsChanged, OnSettingsChanged);
        _redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.BackupRestore, OnBackupRestore);
    }

    /// <summary>
    /// Concurrent first calls may each query the repository; whichever Exchange runs last decides
    /// the cached value.
    /// </summary>
    public async Task<DynamicCompensationSettingsWithRangeModel> GetSettings()
    {
        var cached = _cachedSettings;

        if (cached != null)
        {
            return cached;
        }

        var settings = await _settingsRepository.Get(DynamicCompensationSettingsKey).ConfigureAwait(false);
        DynamicCompensationSettingsWithRangeModel localSettings;

        if (settings != null)
        {
            var deserialized = JsonConvert.DeserializeObject<DynamicCompensationSettingsModel>(settings.Value);
            // Only RetryTimeoutInMs comes from storage; the min and max bounds always come from
            // CollectorConfig, and with nothing stored the configured default timeout is used.
            localSettings = new DynamicCompensationSettingsWithRangeModel
            {
                RetryTimeoutInMs = deserialized.RetryTimeoutInMs,
                RetryTimeoutMinInMs = CollectorConfig.RetryTimeoutMinInMs,
                RetryTimeoutMaxInMs = CollectorConfig.RetryTimeoutMaxInMs,
            };
        }
        else
        {
            localSettings = new DynamicCompensationSettingsWithRangeModel
            {
                RetryTimeoutInMs = CollectorConfig.RetryTimeout,
                RetryTimeoutMinInMs = CollectorConfig.RetryTimeoutMinInMs,
                RetryTimeoutMaxInMs = CollectorConfig.RetryTimeoutMaxInMs,
            };
        }

        Interlocked.Exchange(ref _cachedSettings, localSettings);

        return localSettings;
    }

    /// <summary>
    /// The silent path never creates an event, so userId 0 and the null IP are never used.
    /// </summary>
    public Task<DynamicCompensationSettingsModel> UpdateSettingsSilent(DynamicCompensationSettingsModel settings)
    {
        return UpdateSettingsInternal(settings, 0, null, true);
    }

    public Task<DynamicCompensationSettingsModel> UpdateSettings(DynamicCompensationSettingsModel settings, int userId, string? userIpAddress)
    {
        return UpdateSettingsInternal(settings, userId, userIpAddress, false);
    }

    /// <summary>
    /// When the new timeout equals the current one nothing is validated, saved or published; the
    /// input model is returned as given whenever no exception is thrown.
    /// </summary>
    private async Task<DynamicCompensationSettingsModel> UpdateSettingsInternal(DynamicCompensationSettingsModel settings, int userId, string? userIpAddress, bool silent)
    {
        var prevSettings = await GetSettings().ConfigureAwait(false);

        if (prevSettings.RetryTimeoutInMs != settings.RetryTimeoutInMs)
        {
            // Bounds are inclusive: with a range of 100 to 5000, 5000 is accepted and 5001 throws
            // VallalinBadRequestException before anything is saved.
            if (settings.RetryTimeoutInMs < prevSettings.RetryTimeoutMinInMs ||
                settings.RetryTimeoutInMs > prevSettings.RetryTimeoutMaxInMs)
            {
                throw new VallalinBadRequestException($"{settings.RetryTimeoutInMs} is out of allowed range [{prevSettings.RetryTimeoutMinInMs}, {prevSettings.RetryTimeoutMaxInMs}]");
            }

            // A fresh model is serialized so that only RetryTimeoutInMs is stored; the range
            // fields never reach the database.
            var settingsAsJson = JsonConvert.SerializeObject(new DynamicCompensationSettingsModel
            {
                RetryTimeoutInMs = settings.RetryTimeoutInMs,
            }, Formatting.Indented);

            await _settingsRepository.Save(new SettingsEntity
            {
                Key = DynamicCompensationSettingsKey,
                Value = settingsAsJson,
            }).ConfigureAwait(false);

            if (!silent)
            {
                // The dictionary pairs the {oldValue} and {newValue} tokens with the previous and
                // new timeouts for the event text.
                var message = _systemEventMessageBuilder.Build(SystemEventCode.DynamicCompensationSettingsChanged, nameParameters: null, new Dictionary<string, string>
                {
                    {"{oldValue}", prevSettings.RetryTimeoutInMs.ToString()},
                    {"{newValue}", settings.RetryTimeoutInMs.ToString()},
                });

                await _systemEventProcessor.Process(SystemEventCode.DynamicCompensationSettingsChanged, message.Name, message.Description, SystemEventSeverity.Info, userId, userIpAddress).ConfigureAwait(false);
            }

            // Published even in silent mode, so every subscribed instance drops its cached copy
            // and reloads the saved value.
            _redisPubSubRepository.Pub(DynamicCompensationSettingsNotificationChannels.SettingsChanged, string.Empty);
        }

        return settings;
    }

    private void OnSettingsChanged(string obj)
    {
        Interlocked.Exchange(ref _cachedSettings, null);
    }

    /// <summary>
    /// The backup name is matched ignoring case; other backup types, unparseable names and null
    /// leave the cache untouched.
    /// </summary>
    private void OnBackupRestore(string obj)
    {
        if (obj != null &&
            Enum.TryParse(typeof(BackupType), obj, true, out var backupType) &&
            backupType is BackupType backupTypeEnum &&
            backupTypeEnum == BackupType.Settings)
        {
            Interlocked.Exchange(ref _cachedSettings, null);
        }
    }
}
