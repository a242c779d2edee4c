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

    [JsonProperty( "status" )]
    public HostStatus Status { get; set; }

    [JsonProperty( "agentStatus" )]
    public AgentStatus AgentStatus { get; set; }

    /// <summary>
    /// Null when no state update has been recorded for the device.
    /// </summary>
    [JsonProperty( "lastStateUpdate" )]
    public DateTime? LastStateUpdate { get; set; }

    [JsonProperty( "osVersion" )]
    public string OsVersion { get; set; }

    [JsonProperty( "mac" )]
    public string Mac { get; set; }

    [JsonProperty( "activationStatus" )]
    public ActivationStatus ActivationStatus { get; set; }
}
