/*
 * Text note on a backed-up group, tagged with a user Guid and nullable create and update times.
 */
namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class GroupNoteBackupEntity
{
    public Guid UserGuid { get; set; }
    public DateTime? CreateDate { get; set; }
    public DateTime? UpdateDate { get; set; }
    public string Note { get; set; }
}
