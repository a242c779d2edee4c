/*
 * Adds a Telegram message for a user to the message repository as a new record with status Pending
 * and a UTC creation time.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.Repositories.TelegramMessage;

namespace Vallalin.SharedLogic.Services.Telegram
{
    public class TelegramService
    {
        private readonly TelegramMessageRepository _telegramMessageRepository;

        public TelegramService(TelegramMessageRepository telegramMessageRepository)
        {
            _telegramMessageRepository = telegramMessageRepository;
        }

        public async Task Enqueue(int userId, string? text)
        {
            // ToString("G") stores the enum member name, "Pending", as text in Status.
            var telegramMessageEntity = new TelegramMessageEntity
                                        {
                                            UserId = userId,
                                            Status = TelegramMessageStatus.Pending.ToString("G"),
                                        };

            // A null text leaves Text at the entity's default value instead of setting it.
            if (text != null)
                telegramMessageEntity.Text = text;

            telegramMessageEntity.CreateDate = DateTime.UtcNow;

            await _telegramMessageRepository.Save(telegramMessageEntity).ConfigureAwait(false);
        }
    }
}
