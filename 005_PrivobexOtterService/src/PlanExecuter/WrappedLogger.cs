/*
 * Adapts an ActiveNamedScope to ILogSink, forwarding only each message's level and text. A default
 * instance has a null scope, so it ignores every call.
 */
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.Otter.Service.PlanExecuter;

internal struct WrappedLogger(ActiveNamedScope logger) : ILogSink
{
    private readonly ActiveNamedScope logger = logger;

    public void Log(IMessage message) => this.logger?.Log(message.Level, message.Message);
    public void BeginScope() => this.logger?.BeginScope();
    public void EndScope() => this.logger?.EndScope();
}
