/*
 * Maps one key/value row; Key has no generator, so the caller assigns it before saving.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "settings")]
public class SettingsEntity
{
    [Id(0, Name = "Key", Column="key")]
    public virtual string Key { get; set; }

    [Property(Column="value")]
    public virtual string Value { get; set; }
}
