/*
 * Backup record of one directory domain connection: its address and port, bind credentials, search
 * base, user class and filter, the attribute names used to identify, name and look up users, and
 * flags for auto-creating users, disabling the domain and marking it default. DomainGroups pairs
 * directory group names with role names.
 */
namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class DomainBackupEntity
{
    public Guid Guid { get; set; }
    public string Name { get; set; }
    public string FQDN { get; set; }
    public string Address { get; set; }
    public int Port { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string BaseDN { get; set; }
    public string Description { get; set; }
    public string UserClassName { get; set; }
    public string UserFilter { get; set; }
    public string UniqueIdAttributeName { get; set; }
    public string FullnameAttributeName { get; set; }
    public string LDAPUserLookupAttributeName { get; set; }
    public string ADUserLookupUPNAttributeName { get; set; }
    public string ADUserLookupSANAttributeName { get; set; }
    public bool AutocreateUser { get; set; }
    public int DomainTypeId { get; set; }
    public bool IsDisabled { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>
    /// Starts as an empty list, so a domain with no groups has an empty list rather than null
    /// unless a caller assigns null.
    /// </summary>
    public List<DomainGroupBackupEntity> DomainGroups { get; set; } = new();
}
