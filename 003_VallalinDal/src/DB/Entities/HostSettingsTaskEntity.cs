/*
 * Maps host_settings_task rows to an integer id, declared without a sequence generator, and a
 * required action string.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "host_settings_task")]
    public class HostSettingsTaskEntity
    {
        [Id(Column = "id", Name = nameof(Id))]
        public virtual int Id { get; set; }

        [Property(Column = "action", NotNull = true)]
        public virtual string Action { get; set; }
    }
}
