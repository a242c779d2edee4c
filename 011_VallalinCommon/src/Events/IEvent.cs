namespace Vallalin.Common.Events;

/// <summary>
/// Marker of the events the EventBus carries.
/// </summary>
public interface IEvent
{
}
