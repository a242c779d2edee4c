/*
 * Maps a queued Telegram message row for a user, with its text, extra data, creation date and
 * status text. GetStatus parses that text into the enum once and caches it in memory.
 */
using Vallalin.Dal.DB.Enums;
using NHibernate.Mapping.Attributes;
using System;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "telegram_messages")]
public class TelegramMessageEntity
{
    private TelegramMessageStatus? _status;

    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }

    [Property(Column = "user_id")]
    public virtual int UserId { get; set; }

    [Property(Column = "text")]
    public virtual string Text { get; set; }

    [Property(Column = "status")]
    public virtual string Status { get; set; }

    [Property(Column = "additional")]
    public virtual string Additional { get; set; }

    [Property(Column = "create_date", NotNull = true)]
    public virtual DateTime CreateDate { get; set; }

    public virtual TelegramMessageStatus GetStatus()
    {
        // Case is ignored when parsing. A null Status throws, and changes to Status after the
        // first call are not reflected.
        _status ??= (TelegramMessageStatus)Enum.Parse(typeof(TelegramMessageStatus), Status, true);

        return (TelegramMessageStatus)_status;
    }
}
