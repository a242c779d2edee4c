/*
 * Backup record of a group: Guid identity, name, description, type name, the host Guids it
 * references, and its attributes and notes.
 */
namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class GroupBackupEntity
{
    public Guid Guid { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Unlike Attributes and Notes, this set has no initializer and stays null until assigned;
    /// being a HashSet, it keeps each host Guid once.
    /// </summary>
    public HashSet<Guid> HostIds { get; set; }
    public string GroupTypeName { get; set; }
    public List<GroupAttributeBackupEntity> Attributes { get; set; } = new();
    public List<GroupNoteBackupEntity> Notes { get; set; } = new();
}
