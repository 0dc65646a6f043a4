/*
 * Collects log messages in memory under a lock until they can be handed over as a snapshot array.
 */
using Privobex.Diagnostics;

namespace Privobex.Otter.Service.Executions;

internal sealed class ProvisionalLogger : ILogSink
{
    private readonly List<IMessage> messages = [];

    public IMessage[] GetMessages()
    {
        // Returns a copy, so later Log calls do not change an array already returned.
        lock (this.messages)
            return [.. this.messages];
    }

    public void Log(IMessage message)
    {
        lock (this.messages)
            this.messages.Add(message);
    }
}
