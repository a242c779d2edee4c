/*
 * Persists the agent settings as one JSON value under the AgentSettings key in the settings
 * repository. Reads fall back to an unsaved default with CauseAgentByName set to true when no row
 * exists. Updates insert that row or overwrite it with the whole serialized model.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Settings;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Services
{
    public class AgentSettingsService
    {
        private const string AGENT_SETTINGS = "AgentSettings";

        private readonly SettingsRepository _settingsRepository;

        public AgentSettingsService(SettingsRepository settingsRepository)
        {
            _settingsRepository = settingsRepository;
        }

        public async Task<AgentSettingsModel> GetSettings()
        {
            var entity = await _settingsRepository.Get(AGENT_SETTINGS).ConfigureAwait(false);

            // The default is not saved, so each read builds a new default until UpdateSettings
            // stores a row.
            if (entity == null)
            {
                return new AgentSettingsModel
                {
                    CauseAgentByName = true
                };
            }

            return JsonConvert.DeserializeObject<AgentSettingsModel>(entity.Value);
        }

        public async Task<AgentSettingsModel> UpdateSettings(AgentSettingsModel settings)
        {
            var entity = await _settingsRepository.Get(AGENT_SETTINGS).ConfigureAwait(false);

            if (entity == null)
            {
                entity = new SettingsEntity()
                {
                    Key = AGENT_SETTINGS
                };
            }

            entity.Value = JsonConvert.SerializeObject(settings);

            await _settingsRepository.Save(entity).ConfigureAwait(false);

            // The argument itself is returned rather than the stored row being read back.
            return settings;
        }
    }
}
