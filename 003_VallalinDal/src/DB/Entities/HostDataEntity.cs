/*
 * Maps an uploaded host_data record with its upload time and processing state. The host is a lazy
 * proxy that is loaded on first access while a session is open.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "host_data")]
public class HostDataEntity
{
    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }

    [ManyToOne(Lazy = Laziness.Proxy, Column = "host_id")]
    public virtual HostEntity Host { get; set; }

    [Property(Column = "data")]
    public virtual string Data { get; set; }

    [Property(Column = "upload_date", NotNull = true)]
    public virtual DateTime UploadDate { get; set; }

    [Property(Column = "processed_date")]
    public virtual DateTime? ProcessedDate { get; set; }

    /// <summary>
    /// HostDataRepository selects rows where this is false, ordered by UploadDate.
    /// </summary>
    [Property(Column = "is_processed", NotNull = true)]
    public virtual bool IsProcessed { get; set; }
}
