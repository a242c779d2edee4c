/*
 * Backup record of a user account: Guid identity, login name, password hash, contact data, status
 * flags, domain link by Guid and by id, role names, a Telegram user id, and per-catalog and
 * per-host permissions.
 */
using Vallalin.Common.Obac;

namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class UserBackupEntity
{
    public Guid Guid { get; set; }
    public string UserName { get; set; }
    public string PasswordHash { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public bool IsBlocked { get; set; }
    public bool IsManualRoleSet { get; set; }
    public bool IsAutoCreated { get; set; }
    public Guid? DomainGuid { get; set; }
    public int? DomainId { get; set; }
    public string DomainUID { get; set; }
    public HashSet<string> Roles { get; set; } = new();
    public long? TelegramUserId { get; set; }

    /// <summary>
    /// Keyed by string because catalog backup records carry a Name but no Guid; HostPermissions
    /// below is keyed by host Guid instead.
    /// </summary>
    public Dictionary<string, Permission> CatalogPermissions { get; set; } = new();
    public Dictionary<Guid, Permission> HostPermissions { get; set; } = new();
}
