#nullable enable
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// An OtterScript that an operation runs inside its own execution.
/// </summary>
public interface INestedOtterScript
{
    ScriptProcessorOutput? CompiledScript { get; }

    void SetAdditionalVariables(IReadOnlyDictionary<RuntimeVariableName, IRuntimeVariable>? variables);
    Task<ExecutionStatus> ExecuteAsync(CancellationToken cancellationToken);
    OperationProgress? GetProgress();
}
