/*
 * Maps a table whose rows hold only a sequence-generated Id.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "telegram_migration")]
public class TelegramMigrationEntity
{
    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }
}
