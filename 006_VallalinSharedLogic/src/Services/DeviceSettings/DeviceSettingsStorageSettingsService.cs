/*
 * Keeps the device-settings storage options as one indented JSON blob in the settings repository.
 * It also writes a system event when remote storage is switched on or off. UpdateSettings reads
 * the stored value first, saves the new one, then compares the two UseRemoteStorage flags.
 */
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Settings;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.SystemEvent;
using Newtonsoft.Json;

namespace Vallalin.SharedLogic.Services.DeviceSettings;

public class DeviceSettingsStorageSettingsService
{
    /// <summary>
    /// The single settings key under which the whole model is stored.
    /// </summary>
    private static readonly string DeviceSettingsStorageSettingsKey = "DeviceSettingsStorageSettings";

    private readonly SettingsRepository _settingsRepository;
    private readonly SystemEventProcessor _systemEventProcessor;
    private readonly SystemEventMessageBuilder _systemEventMessageBuilder;

    public DeviceSettingsStorageSettingsService(SettingsRepository settingsRepository,
        SystemEventProcessor systemEventProcessor,
        SystemEventMessageBuilder systemEventMessageBuilder)
    {
        _settingsRepository = settingsRepository;
        _systemEventProcessor = systemEventProcessor;
        _systemEventMessageBuilder = systemEventMessageBuilder;
    }

    public async Task<DeviceSettingsStorageSettingsModel> GetSettings()
    {
        // With no stored row, remote storage defaults to off. Otherwise the JSON saved by
        // UpdateSettings is deserialized.
        SettingsEntity settings = await _settingsRepository.Get(DeviceSettingsStorageSettingsKey).ConfigureAwait(false);
        
        return settings is null
            ? new DeviceSettingsStorageSettingsModel {UseRemoteStorage = false}
            : JsonConvert.DeserializeObject<DeviceSettingsStorageSettingsModel>(settings.Value);
    }

    /// <summary>
    /// The settings are saved even when nothing changed. An event fires only when the flag changes:
    /// false to true logs DeviceSettingsStorageEnabled at Info, true to false logs
    /// DeviceSettingsStorageDisabled at Warn, and equal flags log nothing. The object passed in is
    /// returned as it is.
    /// </summary>
    public async Task<DeviceSettingsStorageSettingsModel> UpdateSettings(DeviceSettingsStorageSettingsModel settings, int userId, string userIpAddress)
    {
        // Read before saving, because after the save the repository would return the new value.
        DeviceSettingsStorageSettingsModel prevSettings = await GetSettings().ConfigureAwait(false);

        string settingsAsJson = JsonConvert.SerializeObject(settings, Formatting.Indented);

        await _settingsRepository.Save(new SettingsEntity {Key = DeviceSettingsStorageSettingsKey, Value = settingsAsJson}).ConfigureAwait(false);

        if (!prevSettings.UseRemoteStorage && settings.UseRemoteStorage)
        {
            SystemEventMessage message = _systemEventMessageBuilder.Build(Common.Enums.SystemEventCode.DeviceSettingsStorageEnabled, nameParameters: null, null);
            await _systemEventProcessor.Process(
                    Common.Enums.SystemEventCode.DeviceSettingsStorageEnabled,
                    message.Name,
                    message.Description,
                    Common.Enums.SystemEventSeverity.Info,
                    userId,
                    userIpAddress)
                .ConfigureAwait(false);
        }
        else if (prevSettings.UseRemoteStorage && !settings.UseRemoteStorage)
        {
            SystemEventMessage message = _systemEventMessageBuilder.Build(Common.Enums.SystemEventCode.DeviceSettingsStorageDisabled, nameParameters: null, null);
            await _systemEventProcessor.Process(
                    Common.Enums.SystemEventCode.DeviceSettingsStorageDisabled,
                    message.Name,
                    message.Description,
                    Common.Enums.SystemEventSeverity.Warn,
                    userId,
                    userIpAddress)
                .ConfigureAwait(false);
        }

        return settings;
    }
}
