/*
 * Combines host event retention, raw-data retention, log-file maximum age and the mobile host
 * command switch into one settings model, each read from its own source. Update reads the current
 * model and returns it untouched when nothing differs. Otherwise it writes each changed value
 * through its own service or the settings repository, in a fixed order and without rollback, so a
 * failure partway through leaves earlier changes saved.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.Enums;
using Vallalin.Dal.Repositories.Settings;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.Services.SystemLogSettings;
using Vallalin.SharedLogic.SystemEvent;

namespace Vallalin.SharedLogic.Services.SystemSettings
{
    public class SystemSettingsService
    {
        private readonly SettingsRepository _settingsRepository;
        private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
        private readonly SystemEventProcessor _systemEventProcessor;
        private readonly HostEventDurationService _hostEventDurationService;
        private readonly SystemLogSettingsService _systemLogSettingsService;
        public static readonly string MOBILE_HOST_DISABLED_KEY = "host_mobile_disabled";
        /// <summary>
        /// This is the default for the mobile host command switch when no row exists: commands stay
        /// disabled.
        /// </summary>
        private static readonly bool MobileHostCommandsDisabled = true;

        public SystemSettingsService(SettingsRepository settingsRepository,
                                     SystemLogSettingsUpdaterService systemSettingsUpdaterService,
                                     SystemEventMessageBuilder systemEventMessageBuilder,
                                     SystemEventProcessor systemEventProcessor,
                                     HostEventDurationService hostEventDurationService,
                                     SystemLogSettingsService systemLogSettingsService)
        {
            _settingsRepository = settingsRepository;
            _systemEventMessageBuilder = systemEventMessageBuilder;
            _systemEventProcessor = systemEventProcessor;
            _hostEventDurationService = hostEventDurationService;
            _systemLogSettingsService = systemLogSettingsService;
        }

        public async Task<SystemSettingsModel> Get()
        {
            var systemLogSettings =  await _systemLogSettingsService.Get().ConfigureAwait(false);
            var hostEventDurationInHours = await _hostEventDurationService.GetDurationEvent().ConfigureAwait(false);
            var hostHistDataDurationInHours = await _hostEventDurationService.GetDurationRawData().ConfigureAwait(false);
            // The switch is read directly from the settings repository under
            // MOBILE_HOST_DISABLED_KEY, unlike the other three values.
            var settingsEntity = await _settingsRepository.Get(MOBILE_HOST_DISABLED_KEY);
            
            var result = new SystemSettingsModel
            {
                HostEventDurationInHours = hostEventDurationInHours,
                HostHistDataDurationInHours = hostHistDataDurationInHours,
                LogFilesMaxAgeInHours = systemLogSettings.LogFilesMaxAgeInHours,
                MobileHostCommandsDisabled = settingsEntity == null? MobileHostCommandsDisabled : bool.Parse(settingsEntity.Value)
            };

            return result;
        }

        public async Task<SystemSettingsModel> Update(SystemSettingsModel settings, int userId, string userIpAddress)
        {
            // Get also supplies the old values, so a field left equal to its current value is
            // neither saved nor announced.
            var prevSettings = await Get().ConfigureAwait(false);

            // With all four fields equal, the stored model is returned without any write or system
            // event.
            if (settings.HostHistDataDurationInHours == prevSettings.HostHistDataDurationInHours &&
                settings.HostEventDurationInHours == prevSettings.HostEventDurationInHours &&
                settings.LogFilesMaxAgeInHours == prevSettings.LogFilesMaxAgeInHours &&
                settings.MobileHostCommandsDisabled == prevSettings.MobileHostCommandsDisabled)
            {
                return prevSettings;
            }
            
            if (settings.HostHistDataDurationInHours != prevSettings.HostHistDataDurationInHours)
            {
                await _hostEventDurationService.SaveDurationRawData(settings.HostHistDataDurationInHours, userId, userIpAddress).ConfigureAwait(false);
            }

            if (settings.HostEventDurationInHours != prevSettings.HostEventDurationInHours)
            {
                // Event retention is saved after raw-data retention, so if saving raw data throws,
                // event retention stays unchanged.
                await _hostEventDurationService.SaveDurationEvent(settings.HostEventDurationInHours, userId, userIpAddress).ConfigureAwait(false);
            }

            if (settings.MobileHostCommandsDisabled != prevSettings.MobileHostCommandsDisabled)
            {
                await _settingsRepository.Save(new SettingsEntity { Key = MOBILE_HOST_DISABLED_KEY, Value = settings.MobileHostCommandsDisabled.ToString()});
                
                // The event names the new state. A switch that was disabled and has changed is now
                // enabled, so it raises MobileHostCommandExecutionEnabled, and the reverse raises
                // the disabled event.
                if (prevSettings.MobileHostCommandsDisabled)
                {
                    var message = _systemEventMessageBuilder.Build(SystemEventCode.MobileHostCommandExecutionEnabled);
                    await _systemEventProcessor.Process(SystemEventCode.MobileHostCommandExecutionEnabled, message.Name, message.Description, SystemEventSeverity.Information, userId, userIpAddress)
                                               .ConfigureAwait(false);
                }
                else
                {
                    var message = _systemEventMessageBuilder.Build(SystemEventCode.MobileHostCommandExecutionDisabled);
                    await _systemEventProcessor.Process(SystemEventCode.MobileHostCommandExecutionDisabled, message.Name, message.Description, SystemEventSeverity.Information, userId, userIpAddress)
                                               .ConfigureAwait(false);
                }
            }

            if (settings.LogFilesMaxAgeInHours != prevSettings.LogFilesMaxAgeInHours)
            {
                // Only the age is passed on; SystemLogSettingsService.Update saves it, broadcasts
                // it to other processes and raises its own DataLifetimeChanged event.
                await _systemLogSettingsService.Update(new SystemLogSettingsModel {LogFilesMaxAgeInHours = settings.LogFilesMaxAgeInHours}, userId, userIpAddress).ConfigureAwait(false);
            }
            
            // The caller's model is returned as given, not a fresh read.
            return settings;
        }
    }
}
