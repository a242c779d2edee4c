/*
 * Maps a table whose rows hold only a sequence-generated Id.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "user_phone_number_updated")]
public class UserPhoneNumberUpdatedEntity
{
    [Id(0, Name = "Id", Column= "id", Generator = "sequence")]
    public virtual int Id { get; set; }
}
