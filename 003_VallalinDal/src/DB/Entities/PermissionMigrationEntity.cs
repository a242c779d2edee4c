/*
 * Maps permission_migration with only a sequence id. The class is internal, so only this assembly
 * can use it.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [ClassAttribute(Table = "permission_migration")]
    internal class PermissionMigrationEntity
    {
        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual int Id { get; set; }
    }
}
