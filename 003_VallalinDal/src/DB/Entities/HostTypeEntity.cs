/*
 * Maps host_type, the lookup that HostEntity references through host_type_id. Each type has an id,
 * an internal name and a display name.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "host_type")]
    public class HostTypeEntity
    {
        [Id(Column = "id", Name = nameof(Id))]
        public virtual int Id { get; set; }

        [Property(Column = "name")]
        public virtual string Name { get; set; }

        [Property(Column = "display_name")]
        public virtual string DisplayName { get; set; }
    }
}
