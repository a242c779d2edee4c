/*
 * Maps legacy_user_migration, which holds only a sequence-generated integer id per row.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "legacy_user_migration")]
    public class LegacyUserMigrationEntity
    {
        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual int Id { get; set; }
    }
}
