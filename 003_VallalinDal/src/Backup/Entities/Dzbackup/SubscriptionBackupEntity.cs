/*
 * Backup record of a subscription: target host and group Guids, channel and event selections, an
 * optional creator, an edit flag, and users given both as one optional UserGuid and a UserGuids
 * list.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class SubscriptionBackupEntity
{
    public string Name { get; set; }
    public HashSet<Guid> HostGuids { get; set; } = new();
    public HashSet<Guid> GroupGuids { get; set; } = new();
    public Guid? UserGuid { get; set; }
    public SubscriptionChannels Channels { get; set; }
    public SubscriptionEvents Events { get; set; }
    /// <summary>
    /// Unlike the hash sets above, this list has no initializer, starts null and may hold the same
    /// Guid twice.
    /// </summary>
    public List<Guid> UserGuids { get; set; }
    public Guid? CreatorGuid { get; set; }
    public bool Editable { get; set; }
}
