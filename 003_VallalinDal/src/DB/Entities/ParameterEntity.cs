/*
 * Maps a parameters row that links to a variable by id and has an optional index. HostSensorEntity
 * references it as a lazy proxy.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "parameters")]
public class ParameterEntity
{
    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual long Id { get; set; }

    [Property(Column = "variable_id")]
    public virtual long VariableId { get; set; }

    [Property(Column = "index")]
    public virtual int? Index { get; set; }
}
