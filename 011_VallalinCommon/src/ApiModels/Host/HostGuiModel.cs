using System;
using System.Collections.Generic;
using Vallalin.Common.Enums;
using Vallalin.Common.Obac;

namespace Vallalin.Common.ApiModels.Host
{
    /// <summary>
    /// A host as the user interface lists it, with the user's permission on it and data read from
    /// its state.
    /// </summary>
    public class HostGuiModel
    {
        public int Id { get; set; }
        /// <summary>
        /// Not nullable, unlike AddHostModel.Guid, so an unset one is Guid.Empty.
        /// </summary>
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string HostType { get; set; }
        public long ModelId { get; set; }
        public int ProfileId { get; set; }
        public int CatalogId { get; set; }
        public string CatalogName { get; set; }
        public string FullPath { get; set; }
        public int? ParentHostId { get; set; }
        public long? RackId { get; set; }
        public long? PositionInRack { get; set; }
        public long? ChassisPositionInRack { get; set; }
        public PositionInUnit? PositionInUnit { get; set; }
        public string Slot { get; set; }
        public string Ip { get; set; }
        public string ControllerIp2 { get; set; }
        public string SantricityIp { get; set; }
        /// <summary>
        /// ClusterIP, WebProxyIP and PartNumber have no field in AddHostModel, so they are not set
        /// through it.
        /// </summary>
        public string ClusterIP { get; set; }
        public string WebProxyIP { get; set; }
        public string Mac { get; set; }
        public string Mac2 { get; set; }
        public string SerialNumber { get; set; }
        public string PartNumber { get; set; }
        public string Wwn { get; set; }
        public string SystemId { get; set; }
        public string TrayRef { get; set; }
        public string Protocol { get; set; }
        public int? IntegrationAccountId { get; set; }
        public string IntegrationAccountName { get; set; }
        public string ManagementLogin { get; set; }
        public string ManagementPassword { get; set; }
        public string SnmpCommunity { get; set; }
        public string SnmpVersion { get; set; }
        public NetAppApi? NetAppOption { get; set; }
        /// <summary>
        /// Plain bool here but bool? in AddHostModel, so an unset flag reads as false.
        /// </summary>
        public bool ErrorCompensation { get; set; }
        /// <summary>
        /// AddHostModel names this TrackReferenceConfig.
        /// </summary>
        public bool TrackReferenceConfiguration { get; set; }
        public bool IsLicensed { get; set; }
        public string DeviceMode { get; set; }
        public Permission Permission { get; set; }
        public List<HostAttributeModel> Attributes { get; set; }
        public HostStatusDataDTO NewStatus { get; set; }
        public string BiosVersion { get; set; }
        public string BmcVersion { get; set; }
        public DateTime? LocalTime { get; set; }
    }
}
