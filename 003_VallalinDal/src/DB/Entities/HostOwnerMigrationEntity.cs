/*
 * Maps the host_owner_migration table, which exposes only its sequence-generated integer id
 * column.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "host_owner_migration")]
    public class HostOwnerMigrationEntity
    {
        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual int Id { get; set; }
    }
}
