/*
 * Maps a custom_data row: a sequence-generated id and an entry string that must be unique and
 * non-null.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "custom_data")]
public class CustomDataEntity
{
    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }

    [Property(Column = "entry", Unique = true, NotNull = true)]
    public virtual string Entry { get; set; }
}
