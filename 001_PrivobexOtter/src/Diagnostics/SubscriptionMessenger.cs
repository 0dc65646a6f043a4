using System.Collections.Concurrent;
using Privobex.Diagnostics;

namespace Privobex.Otter.Diagnostics;

public sealed partial class SubscriptionMessenger : IMessenger
{
    /// <summary>
    /// Static, so every messenger instance writes to the same set of subscriptions.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Subscription> subscriptions = new();

    /// <summary>
    /// A subscription not read within this period is dropped when the next message is logged.
    /// </summary>
    private static readonly TimeSpan TimeoutPeriod = new(0, 5, 0); // 5 minutes

    /// <summary>
    /// A new subscription ID that can be used to retrieve messages subsequent to when it was started.
    /// Old unread messages are discarded after 5 minutes of inactivity.
    /// </summary>
    public static Guid CreateSubscription()
    {
        var id = Guid.NewGuid();
        subscriptions[id] = new Subscription();
        return id;
    }
    /// <summary>
    /// An unknown or expired ID yields an empty array instead of an error, so callers cannot tell
    /// expiry apart from no new messages.
    /// </summary>
    public static IMessage[] GetMessages(in Guid subscriptionId)
    {
        if (subscriptions.TryGetValue(subscriptionId, out var subscription))
        {
            return subscription.ReadMessages();
        }
        else
        {
            return [];
        }
    }

    public void Message(IMessage message)
    {
        // Skips the timestamp and loop when nobody is listening.
        if (!subscriptions.IsEmpty)
        {
            List<Guid>? removeSubscriptions = null;
            var now = DateTime.UtcNow;

            // Enumerating a ConcurrentDictionary while other threads add or remove entries does
            // not throw.
            foreach (var sub in subscriptions)
            {
                if (now.Subtract(sub.Value.LastUsed) < TimeoutPeriod)
                {
                    sub.Value.RecordMessage(message);
                }
                else
                {
                    // Expired IDs are collected and removed after the loop, and the list is only
                    // allocated if one exists.
                    removeSubscriptions ??= [];
                    removeSubscriptions.Add(sub.Key);
                }
            }

            if (removeSubscriptions != null)
            {
                foreach (var sub in removeSubscriptions)
                    subscriptions.TryRemove(sub, out _);
            }
        }
    }

    private sealed partial class Subscription
    {
        /// <summary>
        /// Locking the list keeps adds from racing with a read that copies and clears it.
        /// </summary>
        public void RecordMessage(IMessage message)
        {
            lock (this.messages)
            {
                this.messages.Add(message);
            }
        }

        public IMessage[] ReadMessages()
        {
            lock (this.messages)
            {
                // Only reads refresh LastUsed, so recording messages never keeps an unread
                // subscription alive.
                this.LastUsed = DateTime.UtcNow;
                var messages = this.messages.ToArray();
                this.messages.Clear();
                return messages;
            }
        }
    }
}
