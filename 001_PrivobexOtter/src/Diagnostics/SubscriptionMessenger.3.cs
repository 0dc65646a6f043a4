using System.Collections.Concurrent;
using Privobex.Diagnostics;

namespace Privobex.Otter.Diagnostics;

public sealed partial class SubscriptionMessenger : IMessenger
{
    /// <summary>
    /// Static, so every messenger instance feeds the same set of subscriptions, and a subscription
    /// id from CreateSubscription works with any of them.
    /// </summary>
    static readonly ConcurrentDictionary<Guid, Subscription> subscriptions = [];
    static readonly TimeSpan TimeoutPeriod = new(0, 5, 0);

    public static Guid CreateSubscription()
    {
        var guid = Guid.NewGuid();
        subscriptions[guid] = new Subscription();
        return guid;
    }
    public static IMessage[] GetMessages(in Guid subscriptionId)
    {
        if (subscriptions.TryGetValue(subscriptionId, out var sub))
        {
            return sub.ReadMessages();
        }

        return [];
    }
    public void Message(IMessage message)
    {
        if (!subscriptions.IsEmpty)
        {
            List<Guid>? timedOut = null;
            var now = DateTime.UtcNow;

            foreach (var sub in subscriptions)
            {
                // A subscription's clock resets only when it is read, not when messages arrive, so
                // an unread queue is dropped five minutes after its last read or creation.
                if (now.Subtract(sub.Value.LastUsed) < TimeoutPeriod)
                {
                    sub.Value.RecordMessage(message);
                }
                else
                {
                    (timedOut ??= []).Add(sub.Key);
                }
            }

            if (timedOut is not null)
            {
                foreach (var id in timedOut)
                {
                    // Expired ids are collected first and removed after the loop, so the
                    // dictionary is never changed while it is being enumerated here.
                    subscriptions.TryRemove(id, out _);
                }
            }
        }
    }

    private sealed partial class Subscription
    {
        public void RecordMessage(IMessage message)
        {
            lock(this.messages)
            {
                this.messages.Add(message);
            }
        }
        public IMessage[] ReadMessages()
        {
            lock (this.messages)
            {
                this.LastUsed = DateTime.UtcNow;
                // Copying and clearing under one lock keeps a message recorded meanwhile from
                // being lost between the two steps.
                var result = this.messages.ToArray();
                this.messages.Clear();
                return result;
            }
        }
    }
}
