/*
 * Stores the system-event settings as one JSON row in the settings repository under the key
 * "SystemEventSettings" and reads it back as a model.
 */
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Settings;
using Newtonsoft.Json;

namespace Vallalin.SharedLogic.Services.SystemEvent
{
    public class SystemEventSettingsService
    {
        private const string SystemEventSettings = nameof(SystemEventSettings);

        private readonly SettingsRepository _settingsRepository;

        public SystemEventSettingsService(SettingsRepository settingsRepository)
        {
            _settingsRepository = settingsRepository;
        }

        public async Task<SystemEventSettingsModel?> GetSettings()
        {
            var settings = await _settingsRepository.Get(SystemEventSettings).ConfigureAwait(false);
            
            // With no stored row a new default model is returned. Otherwise the stored JSON is
            // deserialized, and Json.NET yields null when the stored text is the JSON literal
            // null, which is why the return type is nullable.
            var result = settings != null ? JsonConvert.DeserializeObject<SystemEventSettingsModel>(settings.Value) : new SystemEventSettingsModel();
            
            return result;
        }

        public async Task<SystemEventSettingsModel> UpdateSettings(SystemEventSettingsModel settings)
        {
            // The whole model replaces the previous row, saved as indented JSON, and is returned
            // unchanged.
            var settingsAsJson = JsonConvert.SerializeObject(settings, Formatting.Indented);
            
            await _settingsRepository.Save(new SettingsEntity { Key = SystemEventSettings, Value = settingsAsJson }).ConfigureAwait(false);
            
            return settings;
        }
    }
}
