/*
 * Maps a version update row with a sequence-generated long Id and an in-progress flag.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "version_update")]
public class VersionUpdateEntity
{
    [Id(0, Name = "Id", Column="id", Generator = "sequence")]
    public virtual long Id { get; set; }

    [Property(Column = "in_progress")]
    public virtual bool InProgress { get; set; }
}
