#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// The state of the executer where a statement runs: its host context (e.g. the server), log
/// scope, variables and enclosing blocks.
/// </summary>
public interface IExecuterContext
{
    object? ExternalContext { get; }
    ActiveNamedScope LogScope { get; }
    CancellationToken CancellationToken { get; }

    /// <summary>
    /// Sets how the status of the running statement reads its progress; null clears it.
    /// </summary>
    void SetReportProgressDelegate(Func<StatementProgress>? getProgress);

    /// <summary>
    /// Returns the value of a script variable or host variable visible here, or null.
    /// </summary>
    RuntimeValue? GetVariableValue(RuntimeVariableName variableName);

    /// <summary>
    /// Assigns the variable where it is visible from here, or declares it in the innermost block.
    /// </summary>
    void SetVariableValue(RuntimeVariableName variableName, RuntimeValue value);

    /// <summary>
    /// Evaluates OtterScript value text (variables, functions, list and map literals) here.
    /// </summary>
    ValueTask<RuntimeValue> EvaluateAsync(string text);

    /// <summary>
    /// Returns the enclosing blocks, innermost first.
    /// </summary>
    IEnumerable<ScopedStatementBlock> GetContainingScopes();
}
