/*
 * Keeps the maximum age of log files as a JSON settings row, falling back to the appender's
 * current in-memory value when no row exists. Update saves the new value and broadcasts it through
 * SystemLogSettingsUpdaterService so subscribed processes change their appender setting. It then
 * records a DataLifetimeChanged system event that quotes the old and new ages.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.Enums;
using Vallalin.Common.Logging.log4net.Appenders;
using Vallalin.Dal.Repositories.Settings;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.SystemEvent;
using Newtonsoft.Json;

namespace Vallalin.SharedLogic.Services.SystemLogSettings
{
    public class SystemLogSettingsService
    {
        public static readonly string SystemLogSettings = "SystemLogSettings";

        private readonly SettingsRepository _settingsRepository;

        private readonly SystemLogSettingsUpdaterService _systemLogSettingsUpdaterService;

        private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
        
        private readonly SystemEventProcessor _systemEventProcessor;

        public SystemLogSettingsService(SettingsRepository settingsRepository, 
                                        SystemLogSettingsUpdaterService systemLogSettingsUpdaterService, 
                                        SystemEventMessageBuilder systemEventMessageBuilder,
                                        SystemEventProcessor systemEventProcessor)
        {
            _settingsRepository = settingsRepository;
            _systemLogSettingsUpdaterService = systemLogSettingsUpdaterService;
            _systemEventMessageBuilder = systemEventMessageBuilder;
            _systemEventProcessor = systemEventProcessor;
        }
        
        public async Task<SystemLogSettingsModel> Get()
        {
            SettingsEntity? settings = await _settingsRepository.Get(SystemLogSettings);
            SystemLogSettingsModel result;
            if (settings != null)
            {
                result = JsonConvert.DeserializeObject<SystemLogSettingsModel>(settings.Value);
            }
            else
            {
                // The default comes from RollingFileAppenderConfig.MaxAgeInHours, the static value
                // that OnSettingsUpdated in the updater service overwrites.
                result = new SystemLogSettingsModel 
                         {
                             LogFilesMaxAgeInHours = RollingFileAppenderConfig.MaxAgeInHours
                         };
            }

            return result;
        }

        public async Task<SystemLogSettingsModel> Update(SystemLogSettingsModel settings, int userId, string userIpAddress)
        {
            // The previous value has to be read before Save, because afterwards Get would return
            // the new one and the event would show it as both old and new.
            var prevSettings = await Get().ConfigureAwait(false);
            var settingsAsJson = JsonConvert.SerializeObject(settings, Formatting.Indented);
            
            await _settingsRepository.Save(new SettingsEntity { Key = SystemLogSettings, Value = settingsAsJson });
            
            // Publishing makes every process that called SystemLogSettingsUpdaterService.Run set
            // the new age; the saved row alone changes nothing at run time.
            _systemLogSettingsUpdaterService.Update(settings.LogFilesMaxAgeInHours);
            
            // The dictionary maps the template placeholders to the ages as text. For example,
            // going from 24 to 48 hours maps "{oldValue}" to "24" and "{newValue}" to "48".
            var description = _systemEventMessageBuilder.BuildDataLifetimeChangedSubMessage(SystemEventDataLifetimeChanged.LogFilesMaxAge,
                                                                                         new Dictionary<string,string>
                                                                                         {
                                                                                             { "{oldValue}", prevSettings.LogFilesMaxAgeInHours.ToString() },
                                                                                             { "{newValue}", settings.LogFilesMaxAgeInHours.ToString() }
                                                                                         });
            
            var message = _systemEventMessageBuilder.Build(SystemEventCode.DataLifetimeChanged, new List<string>{ description });
            // No comparison is made here, so the event is raised even when the age is unchanged;
            // SystemSettingsService calls this only when the value differs.
            await _systemEventProcessor.Process(SystemEventCode.DataLifetimeChanged, message.Name, message.Description, SystemEventSeverity.Information, userId, userIpAddress).ConfigureAwait(false);
            return settings;
        }
    }
}
