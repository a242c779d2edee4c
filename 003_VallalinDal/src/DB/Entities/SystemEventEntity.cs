/*
 * Maps a system event row with its UTC creation time, code text, integer severity, initiator and
 * read flag. GetCode and GetSeverity turn the raw columns into enums on first call and keep the
 * result in unmapped fields. Later changes to Code or Severity are not reflected on that instance.
 */
using Vallalin.Common.Enums;
using NHibernate.Mapping.Attributes;
using System;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "system_event")]
public class SystemEventEntity
{
    private SystemEventCode? _code;
    private SystemEventSeverity? _severity;

    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }
    
    [Property(Column = "create_date_utc", NotNull = true)]
    public virtual DateTime CreateDate { get; set; }

    [Property(Column = "code", NotNull = true)]
    public virtual string Code { get; set; }
    
    [Property(Column = "name")]
    public virtual string Name { get; set; }
    
    [Property(Column = "severity", NotNull = true)]
    public virtual int Severity { get; set; }
        
    [Property(Column = "description")]
    public virtual string Description { get; set; }

    [Property(Column = "initiator_id")]
    public virtual int? InitiatorId { get; set; }
    
    [Property(Column = "initiator_ip")]
    public virtual string InitiatorIp { get; set; }
    
    [Property(Column = "read", NotNull = true)]
    public virtual bool Read { get; set; }

    public virtual SystemEventCode GetCode()
    {
        // The parse is case-sensitive, so a wrong-case or unknown name throws ArgumentException; a
        // null Code throws ArgumentNullException.
        _code ??= (SystemEventCode)Enum.Parse(typeof(SystemEventCode), Code);

        return (SystemEventCode)_code;
    }

    public virtual SystemEventSeverity GetSeverity()
    {
        // The cast does not check the value, so an integer with no named member still becomes a
        // severity value without any error.
        _severity ??= (SystemEventSeverity)Severity;

        return (SystemEventSeverity)_severity;
    }
}
