using System;

namespace Vallalin.Common.ApiModels.AgentDiscovery;

/// <summary>
/// One agent found during discovery. Its Guid is what AgentAddModel sends back to register it.
/// </summary>
public class AgentSearchResult
{
    /// <summary>
    /// AgentModel IP address.
    /// </summary>
    public string IpAddress { get; set; }

    /// <summary>
    /// AgentModel computer name.
    /// </summary>
    public string ComputerName { get; set; }

    /// <summary>
    /// AgentModel operating system name and version.
    /// </summary>
    public string Os { get; set; }

    /// <summary>
    /// AgentModel settings string.
    /// </summary>
    public string Settings { get; set; }

    /// <summary>
    /// AgentModel unique GUID.
    /// </summary>
    public Guid Guid { get; set; }
}
