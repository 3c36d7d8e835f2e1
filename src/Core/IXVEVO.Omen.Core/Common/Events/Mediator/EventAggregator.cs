/*
 * Hands out one shared event object per event type, created on the first request and returned
 * again for every later request in the process.
 */
namespace IXVEVO.Omen.Core.Common.Events.Mediator
{
    using System;
    using System.Collections.Concurrent;

    public static class EventAggregator
    {
        private static readonly ConcurrentDictionary<Type, object> Events = new ConcurrentDictionary<Type, object>();

        public static TEvent GetEvent<TEvent>()
            where TEvent : new()
        {
            return (TEvent)Events.GetOrAdd(typeof(TEvent), type => new TEvent());
        }
    }
}
