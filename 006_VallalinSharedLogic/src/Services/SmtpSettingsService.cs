/*
 * Stores the SMTP notification settings as indented JSON, encrypted with the injected encryptor,
 * in one settings row, and reads them back by decrypting and deserializing. Every write path
 * serializes, encrypts and saves the whole model, then publishes an empty message on the
 * settings-changed Redis channel. UpdateSettings first awaits an SMTP connection check. The
 * enable/disable overload records a system event when the flag actually flips, and
 * UpdateSettingsWithoutCheckSmtp stores the model as given. A static helper sends a plain-text
 * test message using whatever settings it is handed.
 */
using log4net;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Utils;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Settings;
using Vallalin.SharedLogic.Emails;
using MimeKit;
using Vallalin.SharedLogic.SystemEvent;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.Common.Enums;

namespace Vallalin.SharedLogic.Services
{
    public class SmtpSettingsService
    {
        /// <summary>
        /// Key of the settings row that holds the encrypted SMTP configuration.
        /// </summary>
        public static readonly string SmtpServerSettings = "SmtpSettings";

        private readonly SettingsRepository _settingsRepository;
        private readonly IEncryptor _encryptor;
        private readonly RedisPubSubRepository _redisPubSubRepository;
        private readonly SystemEventProcessor _systemEventProcessor;
        private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
        private static readonly ILog _log = LogManager.GetLogger(typeof(SmtpSettingsService));

        public SmtpSettingsService(SettingsRepository settingsRepository, IEncryptor encryptor, RedisPubSubRepository redisPubSubRepository, SystemEventProcessor systemEventProcessor
            , SystemEventMessageBuilder systemEventMessageBuilder)
        {
            _settingsRepository = settingsRepository;
            _encryptor = encryptor;
            _redisPubSubRepository = redisPubSubRepository;
            _systemEventProcessor = systemEventProcessor;
            _systemEventMessageBuilder = systemEventMessageBuilder;
        }

        /// <summary>
        /// Static, so it uses only the settings passed in and not the stored ones; the recipient
        /// address also serves as the display name.
        /// </summary>
        public static async Task SendTestEmail(SmtpSettingsModel settings, string toEmail)
        {
            try
            {
                var emailMessage = new MimeMessage();
                emailMessage.From.Add(new MailboxAddress(settings.SenderName, settings.SenderAddress));
                emailMessage.To.Add(new MailboxAddress(toEmail, toEmail));
                emailMessage.Subject = "СМД: проверка отправки уведомлений";
                emailMessage.Body = new TextPart("plain")
                {
                    Text = "Eсли вы получили это письмо, то проверка уведомлений по email выполнена успешно"
                };

                await MailEngine.SendEmail(settings, emailMessage);
            }
            catch(System.Exception e)
            {
                // Logs the server address, port and SSL flag with the error, then rethrows so the
                // caller sees the failure.
                _log.Error($"Error while sending test email to {toEmail}: {e.Message}, SMTP server: {settings.Address}:{settings.Port}, ssl/tls enabled:{settings.EnableSsl}");
                _log.Error(e);
                throw e;
            }
        }

        public async Task<SmtpSettingsModel> GetSettings(bool includePassword = false)
        {
            var settings = await _settingsRepository.Get(SmtpServerSettings).ConfigureAwait(false);
            SmtpSettingsModel result;
            if (settings != null)
            {
                // The stored value is decrypted before deserializing, since the row holds
                // ciphertext and not plain JSON.
                var decryptedValue = _encryptor.Decrypt(settings.Value);
                result = JsonConvert.DeserializeObject<SmtpSettingsModel>(decryptedValue);
            }
            else//В старых БД может отсутствовать дефолтная настройка SmtpSettings 
            {
                // Built-in defaults are port 25 with SSL and SMTP off; they are returned but not
                // written to the database.
                result = new SmtpSettingsModel
                {
                    SenderAddress = "", //пустая строка, т.к. null не сериализуется
                    SenderName = "Система оповещений Contoso",
                    Address = "", //пустая строка, т.к. null не сериализуется
                    Port = 25,
                    EnableSsl = false,
                    Username = "", //пустая строка, т.к. null не сериализуется
                    Password = "", //пустая строка, т.к. null не сериализуется
                    EnableSmtp = false
                };
            }

            if (!includePassword)
            {
                // By default the password is not returned; callers that write the model back must
                // pass includePassword true, as the enable/disable overload does.
                result.Password = null;
            }

            return result;
        }

        public async Task<SmtpSettingsModel> UpdateSettings(SmtpSettingsModel settings)
        {
            // The connection check is awaited before the model is serialized or stored.
            await SmtpChecker.Check(settings.Address, settings.Port, settings.EnableSsl).ConfigureAwait(false);
            var settingsAsJson = JsonConvert.SerializeObject(settings, Formatting.Indented);
            var encryptedValue = _encryptor.Encrypt(settingsAsJson);

            // A new entity with the fixed key is saved each time, and the whole encrypted model
            // replaces the stored value.
            var entity = new SettingsEntity()
            {
                Key = SmtpServerSettings,
                Value = encryptedValue
            };

            await _settingsRepository.Save(entity).ConfigureAwait(false);

            // Listeners get an empty payload and learn only that the settings changed.
            _redisPubSubRepository.Pub(SmtpSettingsNotificationChannels.SettingsChanged, string.Empty);

            return settings;
        }

        public async Task<SmtpSettingsModel> UpdateSettings(bool enable, int userId, string userIpAddress)
        {
            // Read with the password, so the stored password is saved back unchanged.
            var settings = await GetSettings(true);

            // An event is raised only on a real change: off to on gives an Information event and
            // on to off a Warning, while setting the same value again raises none.
            if (!settings.EnableSmtp && enable)
            {
                var message = _systemEventMessageBuilder.Build(SystemEventCode.NotificationServiceSmtpManuallyEnabled);
                await _systemEventProcessor.Process(SystemEventCode.NotificationServiceSmtpManuallyEnabled, message.Name, message.Description,
                    SystemEventSeverity.Information, userId, userIpAddress).ConfigureAwait(false);
            }
            else if (settings.EnableSmtp && !enable)
            {
                var message = _systemEventMessageBuilder.Build(SystemEventCode.NotificationServiceSmtpManuallyDisabled);
                await _systemEventProcessor.Process(SystemEventCode.NotificationServiceSmtpManuallyDisabled, message.Name, message.Description,
                    SystemEventSeverity.Warning, userId, userIpAddress).ConfigureAwait(false);
            }

            // Only the flag changes; the other fields, including the password read above, are
            // stored again as they were, and no SMTP check runs on this path.
            settings.EnableSmtp = enable;
            var settingsAsJson = JsonConvert.SerializeObject(settings, Formatting.Indented);
            var encryptedValue = _encryptor.Encrypt(settingsAsJson);

            var entity = new SettingsEntity()
            {
                Key = SmtpServerSettings,
                Value = encryptedValue
            };

            await _settingsRepository.Save(entity).ConfigureAwait(false);

            _redisPubSubRepository.Pub(SmtpSettingsNotificationChannels.SettingsChanged, string.Empty);

            return settings;
        }

        /// <summary>
        /// Same as UpdateSettings but without the connection check, so settings are stored even if
        /// the server cannot be reached.
        /// </summary>
        public async Task<SmtpSettingsModel> UpdateSettingsWithoutCheckSmtp(SmtpSettingsModel settings)
        {
            var settingsAsJson = JsonConvert.SerializeObject(settings, Formatting.Indented);
            var encryptedValue = _encryptor.Encrypt(settingsAsJson);

            var entity = new SettingsEntity()
            {
                Key = SmtpServerSettings,
                Value = encryptedValue
            };

            await _settingsRepository.Save(entity).ConfigureAwait(false);
            _redisPubSubRepository.Pub(SmtpSettingsNotificationChannels.SettingsChanged, string.Empty);

            return settings;
        }
    }
}
