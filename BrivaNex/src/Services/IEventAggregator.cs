using System;

namespace BrivaNex.Services
{
    /// <summary>
    /// Interface for the EventAggregator pattern to enable loose coupling between components
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// Subscribe to an event of type T
        /// </summary>
        /// <typeparam name="T">The type of event to subscribe to</typeparam>
        /// <param name="handler">The callback to invoke when the event is published</param>
        void Subscribe<T>(Action<T> handler);

        /// <summary>
        /// Unsubscribe from an event of type T
        /// </summary>
        /// <typeparam name="T">The type of event to unsubscribe from</typeparam>
        /// <param name="handler">The callback to remove</param>
        void Unsubscribe<T>(Action<T> handler);

        /// <summary>
        /// Publish an event to all subscribers
        /// </summary>
        /// <typeparam name="T">The type of event</typeparam>
        /// <param name="eventData">The event data to publish</param>
        void Publish<T>(T eventData);

        /// <summary>
        /// Clear all subscriptions (useful for cleanup)
        /// </summary>
        void Clear();
    }
}
