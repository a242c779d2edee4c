/*
 * Maps legacy_subscription rows, each linking a user id and a subscription type to a host and a
 * group. Both associations load as lazy proxies, so they are fetched only when first used.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "legacy_subscription")]
    public class LegacySubscriptionEntity
    {
        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual int Id { get; set; }

        [Property(Column = "type")]
        public virtual string Type { get; set; }

        [Property(Column = "user_id")]
        public virtual int UserId { get; set; }

        [ManyToOne(Column = "host_id", Lazy = Laziness.Proxy)]
        public virtual HostEntity Host { get; set; }

        [ManyToOne(Column = "group_id", Lazy = Laziness.Proxy)]
        public virtual GroupEntity Group { get; set; }
    }
}
