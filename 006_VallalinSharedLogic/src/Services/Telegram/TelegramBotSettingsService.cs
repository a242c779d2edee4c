/*
 * Reads and writes the Telegram bot configuration as a JSON row under "telegram_bot_settings",
 * adding on read whether the bot is installed and the bot name reported for the stored token. The
 * full update can first verify the token and proxy with TelegramBotChecker. It then keeps the
 * installed flag computed by GetSettings rather than the one sent in, saves, and publishes an
 * empty message on the SettingsChanged channel. The enable/disable overload reads the current
 * model, raises an activation event only when the state actually flips, then saves and publishes
 * the same way.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.Enums;
using Vallalin.Common.Types;
using Vallalin.Common.Utils;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Settings;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.SystemEvent;
using log4net;
using Newtonsoft.Json;

namespace Vallalin.SharedLogic.Services.Telegram
{
    public class TelegramBotSettingsService
    {
        public static readonly string TelegramBotSettingsKey = "telegram_bot_settings";

        private readonly SettingsRepository _settingsRepository;
        
        private readonly RedisPubSubRepository _redisPubSubRepository;

        private readonly SystemEventProcessor _systemEventProcessor;

        private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
        
        private readonly ILog _log = LogManager.GetLogger(typeof(TelegramBotSettingsService));
        
        public TelegramBotSettingsService(SettingsRepository settingsRepository, 
                                          RedisPubSubRepository redisPubSubRepository,
                                          SystemEventProcessor systemEventProcessor,
                                          SystemEventMessageBuilder systemEventMessageBuilder)
        {
            _settingsRepository = settingsRepository;
            _redisPubSubRepository = redisPubSubRepository;
            _systemEventProcessor = systemEventProcessor;
            _systemEventMessageBuilder = systemEventMessageBuilder;
        }
        
        public async Task<TelegramBotSettingsModel> GetSettings()
        {
            SettingsEntity? settings = await _settingsRepository.Get(TelegramBotSettingsKey);
            TelegramBotSettingsModel result;
            if (settings != null)
            {
                result = JsonConvert.DeserializeObject<TelegramBotSettingsModel>(settings.Value);
                var runMode = Environment.GetEnvironmentVariable("RUN_MODE");
                // Docker mode is on only when the RUN_MODE environment variable is "DOCKER" in any
                // letter case.
                bool isDockerMode = !string.IsNullOrEmpty(runMode) && runMode.ToUpper() == "DOCKER";
                // In this branch the bot counts as installed on Windows, when the bot file exists,
                // or in Docker mode.
                result.TelegramBotInstalled = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                                              || System.IO.File.Exists(TelegramBotConfig.TelegramBotFilePath) || isDockerMode;

                try
                {
                    // Any exception while fetching the name leaves its message in Name, so reading
                    // the settings does not fail because of it.
                    result.Name = await TelegramBotChecker.GetBotName(result.Token, result.ProxyUrl);
                }
                catch (Exception ex)
                {
                    result.Name = ex.Message;
                }
            }
            else
            {
                // With no stored row, a disabled default is returned with an empty token and "N/A"
                // as the name; installed here means Windows or the bot file being present.
                result = new TelegramBotSettingsModel
                         {
                             Token = string.Empty,
                             Name = "N/A",
                             EnableTelegram = false,
                             TelegramBotInstalled = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                                                    || System.IO.File.Exists(TelegramBotConfig.TelegramBotFilePath)
                         };
            }

            return result;
        }

        /// <summary>
        /// Passing check as false skips the live connection test, so the values are saved without
        /// contacting Telegram.
        /// </summary>
        public async Task<TelegramBotSettingsModel> UpdateSettings(TelegramBotSettingsModel settings, bool check = true)
        {
            if (check)
            {
                try
                {
                    await TelegramBotChecker.Check(settings.Token, settings.ProxyUrl);
                }
                catch (SocketException e)
                {
                    _log.Error(e);
                    throw new VallalinException("Telegram-сервер не доступен");
                }
                catch (TelegramBotException e)
                {
                    _log.Error(e);
                    throw new VallalinException("Не удалось подключиться к боту в telegram по указанным параметрам");
                }
            }

            // GetSettings also calls GetBotName for the currently stored token. Only
            // TelegramBotInstalled is taken from its result, overriding whatever the caller sent.
            var oldSettings = await GetSettings();
            settings.TelegramBotInstalled = oldSettings.TelegramBotInstalled;

            var settingsAsJson = JsonConvert.SerializeObject(settings, Formatting.Indented);
            await _settingsRepository.Save(new SettingsEntity { Key = TelegramBotSettingsKey, Value = settingsAsJson });

            // The payload is empty; the message only signals that the stored row changed.
            _redisPubSubRepository.Pub(TelegramSettingsNotificationChannels.SettingsChanged, string.Empty);

            return settings;
        }
        
         public async Task<TelegramBotSettingsModel> UpdateSettings(bool enabled, int userId, string userIpAddress)
        {
            var settings = await GetSettings();

            // The non-short-circuit & gives the same result as && here. For example, stored false
            // and enabled true raises TelegramActivationEnabled, while an unchanged state raises
            // no event but is still saved and published.
            if (!settings.EnableTelegram & enabled)
            {
                var message = _systemEventMessageBuilder.Build(SystemEventCode.TelegramActivationEnabled);
                await _systemEventProcessor.Process(SystemEventCode.TelegramActivationEnabled, message.Name, message.Description, SystemEventSeverity.Information, userId, userIpAddress).ConfigureAwait(false);
            }
            else if (settings.EnableTelegram && !enabled)
            {
                var message = _systemEventMessageBuilder.Build(SystemEventCode.TelegramActivationDisabled);
                await _systemEventProcessor.Process(SystemEventCode.TelegramActivationDisabled, message.Name, message.Description, SystemEventSeverity.Information, userId, userIpAddress).ConfigureAwait(false);
            }

            settings.EnableTelegram = enabled;
            var settingsAsJson = JsonConvert.SerializeObject(settings, Formatting.Indented);
            await _settingsRepository.Save(new SettingsEntity { Key = TelegramBotSettingsKey, Value = settingsAsJson });

            _redisPubSubRepository.Pub(TelegramSettingsNotificationChannels.SettingsChanged, string.Empty);
            return settings;
        }
    }
}
