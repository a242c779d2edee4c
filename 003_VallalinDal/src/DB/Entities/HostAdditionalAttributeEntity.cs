/*
 * Maps a host_additional_attribute row, a name and value pair tied to a host through a plain
 * integer host_id.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "host_additional_attribute")]
public class HostAdditionalAttributeEntity
{
    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual long Id { get; set; }

    [Property(Column = "name", NotNull = true)]
    public virtual string Name { get; set; }

    [Property(Column = "value", NotNull = true)]
    public virtual string Value { get; set; }

    /// <summary>
    /// Only the id is stored, not a mapped relation, so loading an attribute never loads the host.
    /// </summary>
    [Property(Column = "host_id", NotNull = true)]
    public virtual int HostId { get; set; }
}
