/*
 * Rack in a spreadsheet backup with optional size and input power, holding its host rows; Hosts
 * starts null.
 */
namespace Vallalin.Dal.Backup.Entities.Xlsx;

public class RackBackupEntity
{
    public int? Size { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public long? InputPower { get; set; }
    public List<HostBackupEntity> Hosts { get; set; }
}
