/*
 * Keeps an in-process list of async handlers for each event type and calls them in order when an
 * event is published. Lookup uses typeof(TEvent), so publishing through a base or interface type
 * won't reach handlers registered for the concrete type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Vallalin.Common.Events
{
    public class EventBus
    {
        /// <summary>
        /// Each list only ever receives Func&lt;key, Task&gt; delegates, which the cast in Publish
        /// relies on.
        /// </summary>
        private readonly IDictionary<Type, IList<Delegate>> _subscribers = 
            new Dictionary<Type, IList<Delegate>>();

        // to subscribe
        public void Subscribe<TEvent>(Func<TEvent, Task> subscriber) where TEvent : IEvent
        {
            var type = typeof(TEvent);
            if (_subscribers.ContainsKey(type))
            {
                var subscribers = _subscribers[type];
                // Duplicates are kept, so a handler subscribed twice runs twice.
                subscribers.Add(subscriber);
            }
            else
            {
                var subscribers = new List<Delegate> { subscriber };
                _subscribers[type] = subscribers;
            }
        }

        // to notify
        public async Task Publish<TEvent>(TEvent @event) where TEvent : IEvent
        {
            var type = typeof(TEvent);
            if (_subscribers.ContainsKey(type))
            {
                var subscribers = _subscribers[type];
                foreach (var subscriber in subscribers)
                {
                    var asyncSubscriber = (Func<TEvent, Task>)subscriber;
                    // Handlers run one after another; an exception stops the remaining handlers
                    // and propagates to the caller.
                    await asyncSubscriber(@event);
                }
            }
        }

        // to unsubscribe
        public void Unsubscribe<TEvent>(Func<TEvent, Task> handler) where TEvent : IEvent
        {
            var type = typeof(TEvent);
            if (_subscribers.ContainsKey(type))
            {
                var subscribers = _subscribers[type];
                // Removes only the first delegate equal to the handler.
                subscribers.Remove(handler);
                if (subscribers.Count < 1)
                {
                    _subscribers.Remove(type);
                }
            }
        }
    }
}
