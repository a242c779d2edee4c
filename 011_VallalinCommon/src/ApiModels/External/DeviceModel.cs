using System;
using Vallalin.Common.Enums;
using FastReport.Utils.Json.Serialization;

namespace Vallalin.Common.ApiModels.External;

/// <summary>
/// API shape of a device sent to outside callers. It uses the FastReport JsonProperty attribute,
/// not the Newtonsoft one, so the names only apply to that serializer.
/// </summary>
public class DeviceModel
{
    [JsonProperty( "uid", true )]
    public Guid Uid { get; set; }

    [JsonProperty( "name", true )]
    public string Name { get; set; }

    [JsonProperty( "ip", true )]
    public string Ip { get; set; }

    [JsonProperty( "serialNumber", true )]
    public string SerialNumber { get; set; }

    [JsonProperty( "status", true )]
    public HostStatus Status { get; set; }

    [JsonProperty( "agentStatus", true )]
    public AgentStatus AgentStatus { get; set; }

    /// <summary>
    /// Null when no state update has been recorded for the device.
    /// </summary>
    [JsonProperty( "lastStateUpdate", true )]
    public DateTime? LastStateUpdate { get; set; }

    [JsonProperty( "osVersion", true )]
    public string OsVersion { get; set; }

    [JsonProperty( "mac", true )]
    public string Mac { get; set; }

    [JsonProperty( "activationStatus", true )]
    public ActivationStatus ActivationStatus { get; set; }
}
