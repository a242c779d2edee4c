/*
 * Maps a variables row that describes a variable: its scope, global unique id, units, type,
 * description, a border-conditions flag, and its creation and update times.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "variables")]
public class VariableEntity
{
    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual long Id { get; set; }

    [Property(Column = "scope")]
    public virtual string Scope { get; set; }

    [Property(Column = "global_unique_id")]
    public virtual string GlobalUniqueId { get; set; }

    [Property(Column = "create_date")]
    public virtual DateTime CreateDate { get; set; }

    /// <summary>
    /// This is nullable, unlike CreateDate, so a row may have no update time.
    /// </summary>
    [Property(Column = "update_date")]
    public virtual DateTime? UpdateDate { get; set; }

    [Property(Column = "units")]
    public virtual string Units { get; set; }

    [Property(Column = "type")]
    public virtual string Type { get; set; }

    [Property(Column = "description")]
    public virtual string Description { get; set; }

    [Property(Column = "border_conditions")]
    public virtual bool BorderConditions { get; set; }
}
