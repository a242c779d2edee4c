/*
 * Shapes a device for outside callers with Newtonsoft.Json. Each property is written under the
 * camelCase name in its JsonProperty attribute, so renaming a C# property leaves the JSON
 * unchanged, while editing an attribute string changes the public contract. Status, AgentStatus
 * and ActivationStatus are enums. LastStateUpdate, ParentGuid, RackId and PositionInRack are
 * nullable and may be null.
 */
using System;
using Vallalin.Common.Enums;
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels.External;

/// <summary>
/// API shape of a device sent to outside callers, with its JSON property names.
/// </summary>
public class DeviceModel
{
    [JsonProperty( "uid" )]
    public Guid Uid { get; set; }

    [JsonProperty( "name" )]
    public string Name { get; set; }

    [JsonProperty( "ip" )]
    public string Ip { get; set; }

    [JsonProperty( "serialNumber" )]
    public string SerialNumber { get; set; }

    /// <summary>
    /// With no string enum converter attached here, Newtonsoft writes these enums as their numeric
    /// values, for example HostStatus as an integer.
    /// </summary>
    [JsonProperty( "status" )]
    public HostStatus Status { get; set; }

    [JsonProperty( "agentStatus" )]
    public AgentStatus AgentStatus { get; set; }

    [JsonProperty( "lastStateUpdate" )]
    public DateTime? LastStateUpdate { get; set; }

    [JsonProperty( "osVersion" )]
    public string OsVersion { get; set; }

    [JsonProperty( "mac" )]
    public string Mac { get; set; }

    [JsonProperty( "activationStatus" )]
    public ActivationStatus ActivationStatus { get; set; }

    /// <summary>
    /// Uid and Guid are separate properties with separate JSON names, and nothing here ties their
    /// values together.
    /// </summary>
    [JsonProperty( "guid" )]
    public Guid Guid { get; set; }

    [JsonProperty( "parentGuid" )]
    public Guid? ParentGuid { get; set; }

    [JsonProperty( "hostType" )]
    public string HostType { get; set; }

    [JsonProperty( "modelName" )]
    public string ModelName { get; set; }

    [JsonProperty( "profileName" )]
    public string ProfileName { get; set; }

    [JsonProperty( "formFactor" )]
    public string FormFactor { get; set; }

    [JsonProperty( "ip2" )]
    public string Ip2 { get; set; }

    [JsonProperty( "clusterIp" )]
    public string ClusterIp { get; set; }

    [JsonProperty( "webProxyIp" )]
    public string WebProxyIp { get; set; }

    [JsonProperty( "catalogName" )]
    public string CatalogName { get; set; }

    [JsonProperty( "rackId" )]
    public long? RackId { get; set; }

    [JsonProperty( "rackName" )]
    public string RackName { get; set; }

    [JsonProperty( "positionInRack" )]
    public long? PositionInRack { get; set; }

    [JsonProperty( "slot" )]
    public string Slot { get; set; }
}
