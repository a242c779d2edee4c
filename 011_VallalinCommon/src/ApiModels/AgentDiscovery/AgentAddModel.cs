/*
 * Request body that names an agent to add by its Guid and IP address.
 */
using System;

namespace Vallalin.Common.ApiModels.AgentDiscovery;

public class AgentAddModel
{
    public Guid Guid { get; set; }
    public string IpAddress { get; set; }
}
