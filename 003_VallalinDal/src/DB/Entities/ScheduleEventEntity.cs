/*
 * Maps one schedule event row. The row has a sequence-generated Id, the owning schedule id, the
 * descriptions, the dates and an optional attachment id. GetStatus turns the stored status text
 * into the enum each time it is called.
 */
using Vallalin.Common.Enums;
using NHibernate.Mapping.Attributes;
using System;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "schedule_event", Schema = "public", Catalog = "raltevex")]
public class ScheduleEventEntity
{
    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }

    [Property(Column = "short_description", NotNull = true)]
    public virtual string ShortDescription { get; set; }

    [Property(Column = "schedule_id", NotNull = true)]
    public virtual int ScheduleId { get; set; }

    [Property(Column = "description", NotNull = true)]
    public virtual string Description { get; set; }

    [Property(Column = "create_date", NotNull = true)]
    public virtual DateTime CreateDate { get; set; }

    [Property(Column = "host_date")]
    public virtual DateTime? HostDate { get; set; }

    [Property(Column = "status")]
    public virtual string Status { get; set; }

    [Property(Column = "attachment_id")]
    public virtual long? AttachmentId { get; set; }

    public virtual ScheduleStatus? GetStatus()
    {
        // A null or empty Status means no status, so the method returns null instead of throwing.
        if (string.IsNullOrEmpty(Status))
            return null;

        // The parse is case-sensitive and is not cached, so an unknown name throws
        // ArgumentException each time.
        return (ScheduleStatus)Enum.Parse(typeof(ScheduleStatus), Status);
    }
}
