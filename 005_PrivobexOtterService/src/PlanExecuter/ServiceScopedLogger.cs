/*
 * Each named scope gets its own ScopedExecutionLog, created as a child of its parent's log.
 * BeginScope must run before logging; until it does, Scope is null and messages are dropped. Any
 * initial messages are written once, on the first BeginScope.
 */
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Otter.Execution;

namespace Privobex.Otter.Service.PlanExecuter;

internal sealed class ServiceScopedLogger(ScopeIdentifier current, ActiveNamedScope parent, IEnumerable<IMessage>? initialMessages = null) : ActiveNamedScope(current, parent), ILogSink, IScopedLogger
{
    private IEnumerable<IMessage>? initialMessages = initialMessages;

    public ScopedExecutionLog? Scope { get; private set; }

    public void Log(IMessage message) => this.Scope?.Log(message);
    /// <summary>
    /// Engine log calls are handed to LogSink.Log with this logger as the sink.
    /// </summary>
    public override void Log(ExecutionEngine.LogLevel level, string message) => LogSink.Log(this, level, message);

    public override void BeginScope()
    {
        // The parent must implement IScopedLogger and already have an open Scope, or this line
        // throws.
        var serviceLogger = (IScopedLogger)this.Parent!;
        this.Scope = serviceLogger.Scope.CreateChildScope(this.Current.LocalName);

        if (this.initialMessages != null)
        {
            this.Scope.Log(this.initialMessages);
            // Cleared so the initial messages are not written again if the scope is begun again.
            this.initialMessages = null;
        }
    }

    public override void EndScope()
    {
        // The child log is disposed only when there is a parent.
        if (this.Parent != null)
        {
            this.Scope?.Dispose();
            this.Scope = null;
        }
    }
}
