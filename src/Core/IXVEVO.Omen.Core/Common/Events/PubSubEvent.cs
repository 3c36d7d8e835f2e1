/*
 * Keeps a list of payload handlers and calls each of them, in subscription order, on every
 * publish; an exception from one handler skips the handlers after it.
 */
namespace IXVEVO.Omen.Core.Common.Events
{
    using System;
    using System.Collections.Generic;

    public class PubSubEvent<TPayload>
    {
        private readonly List<Action<TPayload>> _subscribers = new List<Action<TPayload>>();

        public void Subscribe(Action<TPayload> action)
        {
            lock (this._subscribers)
            {
                this._subscribers.Add(action);
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            lock (this._subscribers)
            {
                // Copying under the lock lets handlers run outside it, so a handler that
                // subscribes neither blocks other threads nor changes the array being looped over.
                subscribers = this._subscribers.ToArray();
            }

            foreach (var subscriber in subscribers)
            {
                subscriber(payload);
            }
        }
    }
}
