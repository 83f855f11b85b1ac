// Stand-in for Prism's event aggregator (Prism.Events): one event object per event type, and
// subscribers that really receive what is published, on the publisher's thread.
using System.Collections.Concurrent;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly ConcurrentDictionary<Type, EventBase> _events = new ConcurrentDictionary<Type, EventBase>();

        public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
        {
            return (TEvent)_events.GetOrAdd(typeof(TEvent), _ => new TEvent());
        }
    }

    /// <summary>Identifies one subscription.</summary>
    public class SubscriptionToken
    {
    }

    public abstract class EventBase
    {
        /// <summary>
        /// This keeps subscribers by strong reference and has no unsubscribe. Prism holds them
        /// weakly by default, and its SubscriptionToken is disposable, which unsubscribes.
        /// </summary>
        private readonly List<(SubscriptionToken token, Action<object?> action)> _subscriptions = new List<(SubscriptionToken, Action<object?>)>();

        protected SubscriptionToken InternalSubscribe(Action<object?> action)
        {
            var token = new SubscriptionToken();
            lock (_subscriptions)
            {
                _subscriptions.Add((token, action));
            }
            return token;
        }

        protected void InternalPublish(object? payload)
        {
            Action<object?>[] actions;
            lock (_subscriptions)
            {
                actions = _subscriptions.Select(s => s.action).ToArray();
            }
            foreach (var action in actions)
            {
                action(payload);
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action) => InternalSubscribe(_ => action());

        public void Publish() => InternalPublish(null);
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) => InternalSubscribe(payload => action((TPayload)payload!));

        public void Publish(TPayload payload) => InternalPublish(payload);
    }
}
