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
}
