/*
 * Delivers each message to every subscription used within TimeoutPeriod, collecting expired keys
 * during the scan and removing them afterward.
 */
using System.Collections.Concurrent;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.Otter.Diagnostics;

public sealed partial class SubscriptionMessenger : IMessenger
{
	public void Message(IMessage message)
	{
		if (!subscriptions.IsEmpty)
		{
			List<Guid>? keysToRemove = null;
			DateTime now = DateTime.UtcNow;
			foreach (KeyValuePair<Guid, Subscription> kvp in subscriptions)
			{
				// Every subscription is compared against one UtcNow snapshot taken before the
				// loop.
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
