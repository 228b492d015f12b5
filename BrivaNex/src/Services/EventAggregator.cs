using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Services
{
    /// <summary>
    /// Keeps the handlers subscribed to each event type and calls them, in subscription order,
    /// when an event of that exact type is published.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        private readonly object _lock = new object();

        public void Subscribe<T>(Action<T> handler)
        {
            lock (_lock)
            {
                if (!_handlers.TryGetValue(typeof(T), out var list))
                    _handlers[typeof(T)] = list = new List<Delegate>();
                list.Add(handler);
            }
        }

        public void Unsubscribe<T>(Action<T> handler)
        {
            lock (_lock)
            {
                if (_handlers.TryGetValue(typeof(T), out var list))
                    list.Remove(handler);
            }
        }

        public void Publish<T>(T eventData)
        {
            // Handlers run outside the lock, so a handler may subscribe or unsubscribe.
            List<Delegate> handlers;
            lock (_lock)
            {
                if (!_handlers.TryGetValue(typeof(T), out var list))
                    return;
                handlers = list.ToList();
            }
            foreach (Action<T> handler in handlers)
                handler(eventData);
        }

        public void Clear()
        {
            lock (_lock)
            {
                _handlers.Clear();
            }
        }
    }
}
