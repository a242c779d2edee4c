/*
 * Result of an agent add request: the agent's Guid and one status. NotAvailable and
 * ServerNotAvailable are aliases that share the values of AgentIpNotAvailable and
 * NoConnectionWithServer.
 */
using System;

namespace Vallalin.Common.ApiModels.AgentDiscovery;

public enum AgentAddStatus
{
    Started,
    Interrupted,
    NoConnectionWithServer,
    AgentHasAlreadyBeenRegistered,
    ConnectionEstablished,
    AgentIpNotAvailable,
    AgentApiNotAvailable,
    AgentApiErrorResponse,
    Added,
    Reassigned,
    InQueue,
    Error,
    NotAvailable = AgentIpNotAvailable,
    ServerNotAvailable = NoConnectionWithServer,
}

public class AgentAddResult
{
    public Guid Guid { get; set; }
    public AgentAddStatus Status { get; set; }
}
