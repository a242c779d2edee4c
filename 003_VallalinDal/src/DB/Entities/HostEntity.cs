/*
 * Maps one row of the hosts table to an NHibernate entity that also acts as a host object in the
 * access-control hierarchy through IObject and IEntry. Most columns are kept as raw strings or
 * numbers. The Get methods turn the enum-like text columns into enum values, and three of them
 * keep the parsed result in private nullable fields after the first successful call. The MAC
 * setters normalize their input before storing it, so the values read back are already in stored
 * form. GetNetAppOption is the only method that reaches into a related entity, the lazily loaded
 * Model.
 */
using System;
using Vallalin.Common.Enums;
using Vallalin.Common.Obac;
using NHibernate.Mapping.Attributes;
using Selrelio.OBAC.Core.Hierarchy;

namespace Vallalin.Dal.DB.Entities
{
    /// <summary>
    /// Every member is virtual so that NHibernate can build the lazy-loading proxies that the Proxy
    /// associations pointing at this class need.
    /// </summary>
    [Class(Table = "hosts")]
    public class HostEntity : IObject, IEntry
    {
        /// <summary>
        /// Caches filled by the matching Get methods. Once a cache holds a value, that value is
        /// returned without reading the string column again.
        /// </summary>
        private PositionInUnit? _positionInUnit;
        private NetAppApi? _netAppOption;
        private HostStatus? _state;

        /// <summary>
        /// Backing fields for Mac and Mac2. They hold only the normalized form or null.
        /// </summary>
        private string _mac;
        private string _mac2;

        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual int Id { get; set; }

        /// <summary>
        /// Fixed to ObacTypes.Host for every instance and not mapped to any column.
        /// </summary>
        public virtual Guid Type => ObacTypes.Host;
        /// <summary>
        /// Exposes the mapped Catalog through the IObject interface, so hierarchy code sees the
        /// same catalog row.
        /// </summary>
        ICatalog IObject.Catalog => Catalog;

        [Property(Column = "ip", Name = nameof(IpAddress))]
        public virtual string IpAddress { get; set; }

        [Property(Column = "name")]
        public virtual string Name { get; set; }

        [Property(Column = "description")]
        public virtual string Description { get; set; }

        [Property(Column = "device_mode")]
        public virtual string DeviceMode { get; set; }

        /// <summary>
        /// Model loads as a lazy proxy. GetNetAppOption reads it when NetAppOption is empty, which
        /// can cause a database load.
        /// </summary>
        [ManyToOne(Column = "model_id", Lazy = Laziness.Proxy)]
        public virtual DeviceModelEntity Model { get; set; }

        [ManyToOne(Column = "host_type_id", Lazy = Laziness.Proxy)]
        public virtual HostTypeEntity HostType { get; set; }

        [ManyToOne(Column = "integration_account_id", Lazy = Laziness.Proxy)]
        public virtual IntegrationAccountEntity IntegrationAccount { get; set; }

        [Property(Column = "management_login")]
        public virtual string ManagementLogin { get; set; }

        [Property(Column = "management_password")]
        public virtual string ManagementPassword { get; set; }

        [Property(Column = "snmp_community")]
        public virtual string SnmpCommunity { get; set; }

        [Property(Column = "snmp_version")]
        public virtual string SnmpVersion { get; set; }

        [Property(Column = "serial_number")]
        public virtual string SerialNumber { get; set; }

        [Property(Column = "santricity_ip")]
        public virtual string SantricityIp { get; set; }

        [Property(Column = "storage_system_id")]
        public virtual string StorageSystemId { get; set; }

        /// <summary>
        /// Rack and position are stored as plain numbers rather than associations, so nothing else
        /// is loaded with them.
        /// </summary>
        [Property(Column = "rack_id")]
        public virtual long? RackId { get; set; }

        [Property(Column = "position_in_rack")]
        public virtual long? PositionInRack { get; set; }

        /// <summary>
        /// Raw text that GetPositionInUnit converts to the PositionInUnit enum.
        /// </summary>
        [Property(Column = "position_in_unit")]
        public virtual string PositionInUnit { get; set; }

        /// <summary>
        /// The parent host is kept as a bare id, not as a HostEntity reference.
        /// </summary>
        [Property(Column = "parent_host_id")]
        public virtual int? ParentHostId { get; set; }

        [Property(Column = "controller_ip2")]
        public virtual string ControllerIp2 { get; set; }

        [Property(Column = "wwn")]
        public virtual string Wwn { get; set; }

        [Property(Column = "tray_ref")]
        public virtual string TrayRef { get; set; }

        [Property(Column = "slot")]
        public virtual string Slot { get; set; }

        [Property(Column = "time_diff_ms")]
        public virtual long? TimeDiffMs { get; set; }

        [Property(Column = "diff_update_time")]
        public virtual DateTime? DiffUpdateTime { get; set; }

        [Property(Column = "protocol")]
        public virtual string Protocol { get; set; }

        [ManyToOne(Column = "catalog_id", Lazy = Laziness.Proxy)]
        public virtual CatalogEntity Catalog { get; set; }

        [Property(Column = "owner_id")]
        public virtual int OwnerId { get; set; }

        [Property(Column = "error_compensation")]
        public virtual bool ErrorCompensation { get; set; }

        [Property(Column = "is_licensed")]
        public virtual bool IsLicensed { get; set; }

        [Property(Column = "is_imported")]
        public virtual bool IsImported { get; set; }

        /// <summary>
        /// New instances start with this flag set to true, and the column is required.
        /// </summary>
        [Property(Column = "inherit_catalog_permissions", NotNull = true)]
        public virtual bool InheritCatalogPermissions { get; set; } = true;

        [Property(Column = "track_reference_config", NotNull = true)]
        public virtual bool TrackReferenceConfig { get; set; } = true;

        [Property(Column = "netapp_option")]
        public virtual string NetAppOption { get; set; }

        [Property(Column = "guid")]
        public virtual Guid Guid { get; set; }

        [Property(Column = "mac", Length = 20)]
        public virtual string Mac
        {
            get => _mac;
            // The value is normalized on every assignment, including when NHibernate fills the
            // property from a row, so stored and read values match.
            set => _mac = NormalizeMac(value);
        }

        [Property(Column = "mac2", Length = 20)]
        public virtual string Mac2
        {
            get => _mac2;
            set => _mac2 = NormalizeMac(value);
        }

        [Property(Column = "profile_id")]
        public virtual int ProfileId { get; set; }

        /// <summary>
        /// A read-only view of warranty_id: Insert and Update are false, so assigning Warranty
        /// never changes the column and WarrantyId must be set instead. NoProxy laziness loads the
        /// warranty on first access without handing out a proxy object.
        /// </summary>
        [ManyToOne(Column = "warranty_id", Insert = false, Update = false, Lazy = Laziness.NoProxy, NotNull = false)]
        public virtual WarrantyEntity Warranty { get; set; }

        [Property(Column = "warranty_id")]
        public virtual int? WarrantyId { get; set; }

        [Property(Column = "state")]
        public virtual string State { get; set; }

        [Property(Column = "do_not_monitor_start")]
        public virtual DateTime? DoNotMonitorStart { get; set; }

        [Property(Column = "do_not_monitor_duration_mins")]
        public virtual int? DoNotMonitorDurationMins { get; set; }

        [Property(Column = "is_deleted", NotNull = true)]
        public virtual bool IsDeleted { get; set; }

        [Property(Column = "device_guid")]
        public virtual Guid? DeviceGuid { get; set; }

        [Property(Column = "state_decription")]
        public virtual string StateDescription { get; set; }

        [Property(Column = "os_version")]
        public virtual string OsVersion { get; set; }

        [Property(Column = "manual_serial_number")]
        public virtual string ManualSerialNumber { get; set; }

        [Property(Column = "activation_status")]
        public virtual string ActivationStatus { get; set; }

        [Property(Column = "agent_state")]
        public virtual string AgentState { get; set; }

        [Property(Column = "last_metrics")]
        public virtual DateTime? LastMetrics { get; set; }

        /// <summary>
        /// A host never activated counts as deactivated.
        /// </summary>
        public virtual ActivationStatus GetActivationStatus()
        {
            // The ActivationStatus property shares its name with the enum, so the fallback member
            // is written with its full namespace. Parsing ignores case, is not cached and throws
            // on text that matches no member.
            return ActivationStatus != null ? Enum.Parse<ActivationStatus>(ActivationStatus, true) : Vallalin.Common.Enums.ActivationStatus.Deactivated;
        }

        /// <summary>
        /// A host whose agent never reported a state counts as not connected.
        /// </summary>
        public virtual AgentStatus GetAgentState()
        {
            // Follows the same pattern as GetActivationStatus: parsing is case-insensitive and
            // uncached, and unknown text throws.
            return AgentState != null ? Enum.Parse<AgentStatus>(AgentState, true) : AgentStatus.NOT_CONNECTED;
        }
        
        public virtual PositionInUnit? GetPositionInUnit()
        {
            if (!_positionInUnit.HasValue)
            {
                // A null or unparsable string leaves the cache empty and returns null, so the
                // parse is tried again on the next call. Only a successful parse is cached.
                if (Enum.TryParse(typeof(PositionInUnit), PositionInUnit, true, out var position))
                {
                    _positionInUnit = (PositionInUnit?) position;
                }
            }
            return _positionInUnit;
        }

        public virtual NetAppApi? GetNetAppOption()
        {
            // A stored option takes precedence. It is parsed once, ignoring case, and then cached;
            // unknown text throws.
            if (!string.IsNullOrEmpty(NetAppOption))
            {
                if (!_netAppOption.HasValue)
                {
                    _netAppOption = Enum.Parse<NetAppApi>(NetAppOption, true);
                }
            }
            else
            {
                // When no option is stored, any API reported by the model yields Rest, whichever
                // API that is. Otherwise the cached field is returned, which is null unless an
                // earlier call filled it.
                if (Model.GetNetAppApi().HasValue)
                {
                    return NetAppApi.Rest;
                }
            }
            return _netAppOption;
        }

        public virtual HostStatus GetState()
        {
            // A null State caches Unknown, so this method always returns a value. Non-null text is
            // parsed ignoring case and throws if it names no member.
            if (!_state.HasValue)
            {
                if (State != null)
                {
                    _state = (HostStatus) Enum.Parse(typeof(HostStatus), State, true);
                }
                else
                {
                    _state = HostStatus.Unknown;
                }
            }
            return _state.Value;
        }

        private static string NormalizeMac(string rawMac)
        {
            // Uppercases the value and removes colons, so "aa:bb:cc:dd:ee:ff" becomes
            // "AABBCCDDEEFF". Null stays null, and other separators such as dashes are kept.
            return rawMac?
                .ToUpperInvariant()
                .Replace(":", string.Empty);
        }
    }
}
