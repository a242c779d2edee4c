using System;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Settings;
using log4net;
using Newtonsoft.Json;

namespace Vallalin.SharedLogic.Services
{
    public class WarrantySettingsService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(NotificationAlertSettingsService));
        
        private const string WarrantySettings = nameof(WarrantySettings);

        private readonly SettingsRepository _settingsRepository;
        private readonly RedisPubSubRepository _redisPubSubRepository;

        public WarrantySettingsService(SettingsRepository settingsRepository, RedisPubSubRepository redisPubSubRepository)
        {
            _settingsRepository = settingsRepository;
            _redisPubSubRepository = redisPubSubRepository;
        }

        public async Task<WarrantySettingsModel> GetAsync()
        {
            try
            {
                var settings = await _settingsRepository.Get(WarrantySettings).ConfigureAwait(false);
                if (settings == null)
                {
                    return new WarrantySettingsModel { CallHomeWarrantyPlanIds = Array.Empty<int>() };
                }

                return JsonConvert.DeserializeObject<WarrantySettingsModel>(settings.Value);
            }
            catch (Exception e)
            {
                var msg = "Произошла ошибка при получении настроек гарантийного плана.";
                Log.Error(msg, e);
                throw new VallalinException(msg, e);
            }
        }

        public async Task SaveAsync(WarrantySettingsModel settingsModel)
        {
            try
            {
                var settings = await _settingsRepository.Get(WarrantySettings).ConfigureAwait(false) ?? new SettingsEntity
                {
                    Key = WarrantySettings
                };

                settings.Value = JsonConvert.SerializeObject(settingsModel);

                await _settingsRepository.Save(settings).ConfigureAwait(false);
                
                _redisPubSubRepository.Pub(WarrantySettingsNotificationChannels.SettingsChanged, string.Empty);
            }
            catch (Exception e)
            {
                var msg = "Произошла ошибка при сохранении настроек гарантийного плана.";
                Log.Error(msg, e);
                throw new VallalinException(msg, e);
            }
        }
    }
}
