/*
 * Event pairing a host id with new state data, both set once by the constructor.
 */
using Vallalin.Common.Events;
using Vallalin.Inventory.Data.State;

namespace Vallalin.SharedLogic.Events;

public class NewDataReadyEvent : IEvent
{
    public int HostId { get; }

    public StateInfo Data { get; }

    public NewDataReadyEvent(int hostId, StateInfo data)
    {
        HostId = hostId;
        Data = data;
    }
}
