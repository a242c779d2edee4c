/*
 * Pairs one directory group name with a role name inside a domain backup.
 */
namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class DomainGroupBackupEntity
{
    public string Group { get; set; }
    public string RoleName { get; set; }
}
