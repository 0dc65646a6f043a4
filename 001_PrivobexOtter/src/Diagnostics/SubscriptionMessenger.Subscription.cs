/*
 * Buffers messages for one subscription under a lock on its list, so recording and draining can
 * run from different threads; reading returns everything buffered and empties the list.
 */
using System.Collections.Concurrent;
using Privobex.Diagnostics;

namespace Privobex.Otter.Diagnostics;

public sealed partial class SubscriptionMessenger : IMessenger
{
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
                // Only reads refresh LastUsed; recording a message does not.
                this.LastUsed = DateTime.UtcNow;
                var result = this.messages.ToArray();
                // Copy and clear happen under one lock, so no message recorded meanwhile is lost
                // or returned twice.
                this.messages.Clear();
                return result;
            }
        }
    }
}
