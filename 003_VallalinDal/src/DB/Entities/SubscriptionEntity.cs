/*
 * Maps a named subscription row whose channels and events are stored as enum-name text. Two join
 * tables link it to hosts and to groups. GetChannels and GetEvents parse that text on first use
 * and keep the result in unmapped fields. Later edits to Channels or Events are not seen until a
 * new instance is loaded.
 */
using System;
using System.Collections.Generic;
using Vallalin.Common.Enums;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities;

[Class(Table = "subscriptions")]
public class SubscriptionEntity
{
    /// <summary>
    /// These caches have no mapping attributes, so they live only in memory and start empty on each
    /// new instance.
    /// </summary>
    private SubscriptionChannels? _channels;
    private SubscriptionEvents? _events;

    [Id(0, Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }
    
    [Property(Column = "name", Length = 80)]
    public virtual string Name { get; set; }
    
    [Property(Column = "channels")]
    public virtual string Channels { get; set; }
    
    [Property(Column = "events")]
    public virtual string Events { get; set; }

    /// <summary>
    /// The link rows are kept in subscription_host. Extra-lazy loading lets size and membership
    /// checks query without loading every host, and save-update cascades saves to the hosts but not
    /// deletes.
    /// </summary>
    [Set(0, Table = "subscription_host", Lazy = CollectionLazy.Extra, Cascade = "save-update")]
    [Key(1, Column = "subscription_id")]
    [ManyToMany(2, ClassType = typeof(HostEntity), Column = "host_id", Lazy = RestrictedLaziness.Proxy)]
    public virtual ISet<HostEntity> Hosts { get; set; }
    
    [Set(0, Table = "subscription_group", Lazy = CollectionLazy.Extra, Cascade = "save-update")]
    [Key(1, Column = "subscription_id")]
    [ManyToMany(2, ClassType = typeof(GroupEntity), Column = "group_id", Lazy = RestrictedLaziness.Proxy)]
    public virtual ISet<GroupEntity> Groups { get; set; }

    [Property(Column = "creator_id")]
    public virtual int CreatorId { get; set; }

    [Property(Column = "editable")]
    public virtual bool Editable { get; set; }

    public virtual SubscriptionChannels GetChannels()
    {
        // Case is ignored when parsing. A null Channels throws, and Enum.Parse also accepts
        // comma-separated names and combines them.
        _channels ??= Enum.Parse<SubscriptionChannels>(Channels, true);

        return (SubscriptionChannels)_channels;
    }
    
    public virtual SubscriptionEvents GetEvents()
    {
        _events ??= Enum.Parse<SubscriptionEvents>(Events, true);

        return (SubscriptionEvents)_events;
    }

    /// <summary>
    /// This list has no mapping, so it is never persisted and starts empty on each instance.
    /// </summary>
    public virtual List<int> UserIdsNotPersistent { get; set; } = new List<int>();
}
