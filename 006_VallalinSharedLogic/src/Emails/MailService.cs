/*
 * Queues an outgoing e-mail as a new repository entity for MailEngine to send. When SMTP sending
 * is disabled, the call returns without storing anything.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.EmailMessage;
using Vallalin.SharedLogic.Services;
using System;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Emails;

public class MailService
{
    public MailService(SmtpSettingsService smtpSettingsService,
        EmailMessageRepository emailMessageRepository)
    {
        _smtpSettingsService = smtpSettingsService;
        _emailMessageRepository = emailMessageRepository;
    }

    public async Task EnqueueEmail(string to, string subject, string content, long? attachmentId = null, bool isHtmlContent = false)
    {
        SmtpSettingsModel settings = await _smtpSettingsService.GetSettings(false);

        if (settings.EnableSmtp)
        {
            // NextTryTime is set to now so the message is due at once. The "G" format stores the
            // enum member name, the same text MailEngine writes for later statuses.
            EmailMessageEntity email = new()
            {
                MailTo = to,
                Subject = subject,
                Body = content,
                Status = EmailMessageStatus.New.ToString("G"),
                NextTryTime = DateTime.UtcNow,
                IsBodyHtml = isHtmlContent,

                CreateDate = DateTime.UtcNow,
                AttachmentId = attachmentId
            };

            await _emailMessageRepository.Create(email);
        }
    }

    private readonly SmtpSettingsService _smtpSettingsService;
    private readonly EmailMessageRepository _emailMessageRepository;
}
