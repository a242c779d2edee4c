/*
 * Backup tree node: a catalog nests child catalogs recursively plus its own hosts, and both lists
 * start null until assigned.
 */
namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class CatalogBackupEntity
{
    public string Name { get; set; }
    public List<CatalogBackupEntity> Catalogs { get; set; }
    public List<HostBackupEntity> Hosts { get; set; }
    public bool InheritParentPermissions { get; set; }
}
