/*
 * Maps a single row of email_messages with a sequence-generated Id. Besides subject, body and
 * recipient, it holds delivery bookkeeping: a status string, a try count and three nullable times.
 * It also carries a flag marking the body as HTML and an optional attachment id.
 */
using NHibernate.Mapping.Attributes;
using System;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Email messages.
  /// </summary>
  [Class(Table = "email_messages", Catalog = "raltevex", Schema = "public")]
  public class EmailMessageEntity
  {
    /// <summary>
    /// Queued outgoing e-mail; the table is pinned to the raltevex catalog and public schema regardless
    /// of the session defaults.
    /// </summary>
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }

    /// <summary>
    /// Subject and MailTo share a length of 256 in the mapping; nothing in this class trims longer
    /// values.
    /// </summary>
    [Property(Column = "subject", Length = 256)]
    public virtual string Subject { get; set; }

    [Property(Column = "body")]
    public virtual string Body { get; set; }

    [Property(Column = "mail_to", NotNull = true, Length = 256)]
    public virtual string MailTo { get; set; }

    /// <summary>
    /// Status stays free text, because this entity has no method that parses it into an enum.
    /// </summary>
    [Property(Column = "status", NotNull = true)]
    public virtual string Status { get; set; }

    [Property(Column = "try_count", NotNull = true)]
    public virtual int TryCount { get; set; }

    [Property(Column = "next_try_time")]
    public virtual DateTime? NextTryTime { get; set; }

    [Property(Column = "sent_time")]
    public virtual DateTime? SentTime { get; set; }

    [Property(Column = "last_try_time")]
    public virtual DateTime? LastTryTime { get; set; }

    [Property(Column = "is_body_html", NotNull = true)]
    public virtual bool IsBodyHtml { get; set; }

    [Property(Column = "create_date", NotNull = true)]
    public virtual DateTime CreateDate { get; set; }
    
    [Property(Column = "attachment_id")]
    public virtual long? AttachmentId { get; set; }
  }
}
