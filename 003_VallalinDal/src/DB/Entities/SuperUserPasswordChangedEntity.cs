/*
 * Maps a table whose rows hold only a sequence-generated Id.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "super_user_password_changed")]
public class SuperUserPasswordChangedEntity
{
    [Id(0, Name = "Id", Column= "id", Generator = "sequence")]
    public virtual int Id { get; set; }
}
