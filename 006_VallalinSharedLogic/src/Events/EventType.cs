/*
 * Holds the event name string used for host status changes.
 */
namespace Vallalin.SharedLogic.Events;

public static class EventType
{
    public static readonly string EVENT_HOST_STATUS_CHANGED = "eventHostStatusChanged";
}
