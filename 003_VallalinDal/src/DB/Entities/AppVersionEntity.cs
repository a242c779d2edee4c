/*
 * Maps the app_version table: a sequence-generated id and one string value.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "app_version")]
public class AppVersionEntity
{
    [Id(Name = nameof(Id), Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }

    [Property(Column = "value")]
    public virtual string Value { get; set; }
}
