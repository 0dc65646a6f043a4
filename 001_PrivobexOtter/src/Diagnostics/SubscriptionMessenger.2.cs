using System.Collections.Concurrent;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.Otter.Diagnostics;

public sealed partial class SubscriptionMessenger : IMessenger
{
	private static readonly ConcurrentDictionary<Guid, Subscription> subscriptions = [];

	public static Guid CreateSubscription()
	{
		Guid newSubscription = Guid.NewGuid();

		// A new subscription keeps its own LastUsed value and counts as active until it has gone
		// five minutes without a read.
		subscriptions[newSubscription] = new();
		return newSubscription;
	}
	public static IMessage[] GetMessages(in Guid subscriptionId)
	{
		if (subscriptions.TryGetValue(subscriptionId, out Subscription? subscription))
			return subscription.ReadMessages();

		// An unknown or expired id yields an empty array rather than an error.
		return [];
	}

	//expire subscriptions after five minutes of inactivity
	private static TimeSpan TimeoutPeriod = new(0, 5, 0);

	private sealed partial class Subscription
	{
		public void RecordMessage(IMessage message)
		{
			lock (messages)
				messages.Add(message);
		}
		public IMessage[] ReadMessages()
		{
			lock (messages)
			{
				// LastUsed is refreshed only on a read, so recording messages never keeps a
				// subscription alive.
				this.LastUsed = DateTime.UtcNow;

				// The copy and the clear run under the same lock, so a message being recorded is
				// never lost between them.
				IMessage[] readMessages = [..messages];
				messages.Clear();

				return readMessages;
			}
		}
	}

	public void Message(IMessage message)
	{
		if (!subscriptions.IsEmpty)
		{
			// Expired keys are collected and removed after the loop rather than during it.
			List<Guid>? keysToRemove = null;
			DateTime now = DateTime.UtcNow;
			foreach (KeyValuePair<Guid, Subscription> kvp in subscriptions)
			{
				if (now.Subtract(kvp.Value.LastUsed) < TimeoutPeriod)
					kvp.Value.RecordMessage(message);
				else
					(keysToRemove ??= []).Add(kvp.Key);
			}

			if (keysToRemove != null)
			{
				foreach (Guid key in keysToRemove)
					subscriptions.TryRemove(key, out _);
			}
		}
	}
}
