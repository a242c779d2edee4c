/*
 * Stores a system event and then, depending on the current notification settings, queues an email
 * and a Telegram message for the root user. The event is written before the settings are read, so
 * it stays recorded even if a later notification step throws. The email path depends on the
 * MailService property, which the constructor does not set.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Enums;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.AppUser;
using Vallalin.Dal.Repositories.SystemEvent;
using Vallalin.SharedLogic.Emails;
using Vallalin.SharedLogic.Services.SystemEvent;
using Vallalin.SharedLogic.Services.Telegram;

namespace Vallalin.SharedLogic.SystemEvent
{
    public class SystemEventProcessor
    {
        private readonly ISystemEventRepository _systemEventRepository;
        private readonly SystemEventSettingsService _systemEventSettingsService;
        private readonly TelegramService _telegramService;
        private readonly AppUserRepository _appUserRepository;

        public SystemEventProcessor(
            ISystemEventRepository systemEventRepository,
            SystemEventSettingsService systemEventSettingsService,
            TelegramService telegramService,
            AppUserRepository appUserRepository)
        {
            _systemEventRepository = systemEventRepository;
            _systemEventSettingsService = systemEventSettingsService;
            _telegramService = telegramService;
            _appUserRepository = appUserRepository;
        }

        /// <summary>
        /// Injected by property rather than through the constructor; Process dereferences it only
        /// when email notifications are enabled, so it must be assigned before such a call.
        /// </summary>
        public MailService MailService { get; set; }

        public async Task Process(SystemEventCode code, string name, string description,
            SystemEventSeverity severity, int? initiatorId = null, string initiatorIp = null)
        {
            // The code is stored as its enum name and the severity as its integer value.
            var entity = new SystemEventEntity
            {
                Code = code.ToString("G"),
                CreateDate = DateTime.UtcNow,
                Name = name,
                Description = description,
                Severity = (int)severity,
                InitiatorId = initiatorId,
                InitiatorIp = initiatorIp
            };

            await _systemEventRepository.Create(entity).ConfigureAwait(false);

            var settings = await _systemEventSettingsService.GetSettings().ConfigureAwait(false);
            if (settings.EnableEmailNotifications)
            {
                var email = await _appUserRepository.GetUserEmail(RootUser.Id).ConfigureAwait(false);

                await MailService.EnqueueEmail(email, name, description).ConfigureAwait(false);
            }

            if (settings.EnableTelegramlNotifications)
            {
                // Telegram receives only the description, while the email also gets the event
                // name.
                await _telegramService.Enqueue(RootUser.Id, description).ConfigureAwait(false);
            }
        }
    }
}
