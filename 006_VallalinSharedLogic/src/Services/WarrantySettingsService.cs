/*
 * Reads and saves the warranty settings as a JSON row under the key "WarrantySettings", publishing
 * a change notice over Redis after each save. On read the WIBS address always comes from
 * IWarrantyConfiguration, never from the stored row. Every failure in either method is logged and
 * rethrown as a VallalinException wrapping the original exception.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Settings;
using Vallalin.SharedLogic.Types;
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
        private readonly IWarrantyConfiguration _warrantyConfiguration;

        public WarrantySettingsService(SettingsRepository settingsRepository, RedisPubSubRepository redisPubSubRepository, IWarrantyConfiguration warrantyConfiguration)
        {
            _settingsRepository = settingsRepository;
            _redisPubSubRepository = redisPubSubRepository;
            _warrantyConfiguration = warrantyConfiguration;
        }

        public async Task<WarrantySettingsModel> GetAsync()
        {
            try
            {
                var settings = await _settingsRepository.Get(WarrantySettings).ConfigureAwait(false);
                // The WIBS address is the one configured in App.config (WIBSAddress), which the
                // synchronizer uses too.
                if (settings == null)
                {
                    // No row yields an empty plan id array rather than null.
                    return new WarrantySettingsModel { CallHomeWarrantyPlanIds = Array.Empty<int>(), WibsAddress = _warrantyConfiguration.WibsAddress };
                }

                var result = JsonConvert.DeserializeObject<WarrantySettingsModel>(settings.Value);
                // Any WibsAddress that was saved with the model is overwritten here.
                result.WibsAddress = _warrantyConfiguration.WibsAddress;
                return result;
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
                // Reuses the stored entity when one exists and otherwise creates a new one with
                // the key; either way only Value is changed.
                var settings = await _settingsRepository.Get(WarrantySettings).ConfigureAwait(false) ?? new SettingsEntity
                {
                    Key = WarrantySettings
                };

                // This JSON is written without indentation, and the whole model, including
                // WibsAddress, is serialized.
                settings.Value = JsonConvert.SerializeObject(settingsModel);

                await _settingsRepository.Save(settings).ConfigureAwait(false);
                
                // The notice is published only after a successful save. If publishing throws, the
                // caller still gets a VallalinException even though the row is already saved.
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
