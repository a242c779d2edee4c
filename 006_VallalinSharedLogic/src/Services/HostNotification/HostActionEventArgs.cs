/*
 * Carries the host action kind and host id to handlers of host change events.
 */
namespace Vallalin.SharedLogic.Services.HostNotification;


public class HostActionEventArgs : EventArgs
{
    public HostAction Action { get; }
    public int HostId { get; }

    public HostActionEventArgs(HostAction action, int hostId)
    {
        Action = action;
        HostId = hostId;
    }
}
