/*
 * Full backup record of one host: network addresses, management and SNMP access settings, storage
 * identifiers, rack placement, and monitoring ranges and attributes. Related records are
 * referenced by Guid: integration account, rack, parent host and owner. Catalog placement is
 * carried as a FullPath string plus two permission-inheritance flags, not as a nested catalog
 * object.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class HostBackupEntity
{
    public bool InheritCatalogPermissions { get; set; }
    public string IpAddress { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string ModelName { get; set; }
    public Guid? IntegrationAccountGuid { get; set; }
    public string ManagementLogin { get; set; }
    public string ManagementPassword { get; set; }
    public string SnmpCommunity { get; set; }
    public string SnmpVersion { get; set; }
    public string SerialNumber { get; set; }
    public string SantricityIp { get; set; }
    public string StorageSystemId { get; set; }
    public Guid? RackGuid { get; set; }
    public long? PositionInRack { get; set; }
    public PositionInUnit? PositionInUnit { get; set; }
    public Guid? ParentHostGuid { get; set; }
    public string ControllerIp2 { get; set; }
    public string Wwn { get; set; }
    public string TrayRef { get; set; }
    public string Slot { get; set; }
    public string Protocol { get; set; }
    public List<RangeBackupEntity> Ranges { get; set; } = new();
    public string FullPath { get; set; }
    /// <summary>
    /// Non-nullable, so an owner that was never set reads as Guid.Empty rather than null.
    /// </summary>
    public Guid OwnerGuid { get; set; }
    /// <summary>
    /// A new instance starts with true here, while every other bool on this record starts false.
    /// </summary>
    public bool TrackReferenceConfig { get; set; } = true;
    public List<HostAttributeBackupEntity> Attributes { get; set; } = new();
    public bool ErrorCompensation { get; set; }
    public NetAppApi? NetAppOption { get; set; }
    public Guid Guid { get; set; }
    public string Mac { get; set; }
    public string Mac2 { get; set; }
    public string ProfileName { get; set; }
    public bool ShouldCatalogInheritPermissionsFromParent { get; set; }
}
