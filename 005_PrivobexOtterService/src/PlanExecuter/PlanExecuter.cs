/*
 * Declares a scoped-logger contract and three plan execution modes.
 */
using Privobex.Otter.Execution;

namespace Privobex.Otter.Service.PlanExecuter;

internal interface IScopedLogger
{
    ScopedExecutionLog Scope { get; }
}
internal enum PlanExecutionMode
{
    CollectOnly,
    CollectAndExecute,
    ExecuteOnly
}
