using Privobex.Diagnostics;
using Privobex.Otter.Data;

namespace Privobex.Otter.Execution;

/// <summary>
/// A log scope of an execution. Messages are buffered and written in batches: at most every two
/// seconds while logging, before a child scope opens, and when the scope completes.
/// </summary>
public sealed class ScopedExecutionLog : ILogSink, IDisposable
{
    private const long FlushIntervalMilliseconds = 2000;

    private readonly int executionId;
    private readonly int scopeSequence;
    private readonly List<IMessage> pending = [];
    private readonly List<ScopedExecutionLog> children = [];
    private long lastFlush = Environment.TickCount64;
    private bool completed;

    private ScopedExecutionLog(int executionId, string name, int? parentScopeSequence)
    {
        this.executionId = executionId;
        // The scope row is created here, so the sequence exists before any message is written to
        // it.
        this.scopeSequence = DB.Executions_CreateLogScope(executionId, PrivobexLib.UTF8Encoding.GetBytes(name), parentScopeSequence, DateTime.UtcNow).Value;
    }

    /// <summary>
    /// Opens the root scope of the execution's log.
    /// </summary>
    public static ScopedExecutionLog Create(int executionId) => new(executionId, string.Empty, null);

    public ScopedExecutionLog CreateChildScope(string name)
    {
        // The parent's buffered messages are written first so they land ahead of anything the
        // child logs.
        this.Flush();
        var child = new ScopedExecutionLog(this.executionId, name, this.scopeSequence);
        lock (this.children)
        {
            this.children.Add(child);
        }

        return child;
    }

    public void Log(IMessage message)
    {
        bool flush;
        lock (this.pending)
        {
            this.pending.Add(message);
            // After completion no later step will write the buffer, so each message flushes at
            // once. The interval is only checked when a message arrives, so an idle scope holds
            // its messages until the next Log or completion.
            flush = this.completed || Environment.TickCount64 - this.lastFlush >= FlushIntervalMilliseconds;
        }

        if (flush)
            this.Flush();
    }

    public void Log(IEnumerable<IMessage> messages)
    {
        foreach (var message in messages)
            this.Log(message);
    }

    /// <summary>
    /// Writes the buffered messages and completes this scope and every child scope still open.
    /// </summary>
    public async Task CompleteAllAsync()
    {
        ScopedExecutionLog[] children;
        lock (this.children)
        {
            children = [.. this.children];
        }

        // Children complete first, so their scopes close before the parent's.
        foreach (var child in children)
            await child.CompleteAllAsync().ConfigureAwait(false);

        // MarkCompleted lets only one of CompleteAllAsync and Dispose flush and close the scope;
        // later calls do nothing.
        if (this.MarkCompleted())
        {
            this.Flush();
            await DB.Executions_CompleteLogScopeAsync(this.executionId, this.scopeSequence, DateTime.UtcNow).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        if (this.MarkCompleted())
        {
            this.Flush();
            DB.Executions_CompleteLogScope(this.executionId, this.scopeSequence, DateTime.UtcNow);
        }
    }

    private bool MarkCompleted()
    {
        lock (this.pending)
        {
            if (this.completed)
                return false;

            this.completed = true;
            return true;
        }
    }

    private void Flush()
    {
        IMessage[] messages;
        lock (this.pending)
        {
            // The timer resets even when nothing is pending, delaying the next timed flush by a
            // full interval.
            this.lastFlush = Environment.TickCount64;
            if (this.pending.Count == 0)
                return;

            // Messages are copied and cleared under the lock, and written outside it, so logging
            // threads do not wait on the database.
            messages = [.. this.pending];
            this.pending.Clear();
        }

        using var db = new DB.Context(false);
        BatchLogger.WriteLogMessages(db, this.executionId, this.scopeSequence, messages);
    }
}
