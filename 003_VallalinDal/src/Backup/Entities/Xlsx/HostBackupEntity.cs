/*
 * Flat host row for spreadsheet backups. Compared with the Dzbackup host record, it names related
 * records by readable text (RackName, Path, AccountName, OwnerUsername), keeps its own Guid
 * nullable, and has no ranges, parent host link or inheritance flags.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Dal.Backup.Entities.Xlsx;

public class HostBackupEntity
{
    public string RackName { get; set; }
    public long? PositionInRack { get; set; }
    public string ModelName { get; set; }
    public string Name { get; set; }
    public string ProfileName { get; set; }
    /// <summary>
    /// Nullable, so a row with no Guid can still be represented.
    /// </summary>
    public Guid? Guid { get; set; }
    public PositionInUnit? PositionInUnit { get; set; }
    public string Slot { get; set; }
    public string Path { get; set; }
    public string Ip { get; set; }
    public string Mac { get; set; }
    public string ControllerIp2 { get; set; }
    public string Mac2 { get; set; }
    public string SerialNumber { get; set; }
    public string Protocol { get; set; }
    /// <summary>
    /// A new instance starts with true here, while the other bool starts false.
    /// </summary>
    public bool TrackReferenceConfig { get; set; } = true;
    public Guid? AccountGuid { get; set; }
    public string AccountName { get; set; }
    public string ManagementLogin { get; set; }
    public string ManagementPassword { get; set; }
    public string SnmpCommunity { get; set; }
    public string SnmpVersion { get; set; }
    public string SantricityIp { get; set; }
    public string SantricitySystemId { get; set; }
    public string Wwn { get; set; }
    public string TrayRef { get; set; }
    public NetAppApi? NetAppOption { get; set; }
    public bool ErrorCompensation { get; set; }

    public List<HostAttributeBackupEntity> Attributes { get; set; } = new();
    public string OwnerUsername { get; set; }
}
