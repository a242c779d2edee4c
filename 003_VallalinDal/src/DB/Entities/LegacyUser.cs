/*
 * Maps the auth_user table to user accounts with login data, role flags, contact details and a
 * switch for each notification channel. Username, password, email and both role flags are required
 * columns. CreateDate and the two sending switches use non-nullable types, so a value is always
 * written for them.
 */
using System;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "auth_user")]
    public class LegacyUser
    {
        /// <summary>
        /// Id declares no sequence generator, unlike the migration entities.
        /// </summary>
        [Id(Column = "id", Name = nameof(Id))]
        public virtual int Id { get; set; }

        [Property(Column = "username", NotNull = true)]
        public virtual string Username { get; set; }

        [Property(Column = "password", NotNull = true)]
        public virtual string Password { get; set; }

        [Property(Column = "is_superuser", NotNull = true)]
        public virtual bool IsSuperUser { get; set; }

        [Property(Column = "name")]
        public virtual string Name { get; set; }

        [Property(Column = "email", NotNull = true)]
        public virtual string Email { get; set; }

        [Property(Column = "is_admin", NotNull = true)]
        public virtual bool IsAdmin { get; set; }

        [Property(Column = "phone")]
        public virtual string Phone { get; set; }

        [Property(Column = "create_date")]
        public virtual DateTime CreateDate { get; set; }

        [Property(Column = "enable_telegram_sending")]
        public virtual bool EnableTelegramSending { get; set; }
        [Property(Column = "enable_email_sending")]
        public virtual bool EnableEmailSending { get; set; }

        /// <summary>
        /// TelegramUserId is nullable, so a user row can exist without a Telegram id.
        /// </summary>
        [Property(Column = "telegram_user_id")]
        public virtual int? TelegramUserId { get; set; }
    }
}
