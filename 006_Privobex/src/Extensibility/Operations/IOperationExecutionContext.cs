#nullable enable
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// What an executing operation runs against: the server and directory in context, and the variables of its scope.
/// </summary>
public interface IOperationExecutionContext : IOperationCollectionContext
{
    /// <summary>
    /// The current directory of the script on the server in context.
    /// </summary>
    string WorkingDirectory { get; }

    /// <summary>
    /// A path relative to <see cref="WorkingDirectory"/> made absolute; an absolute path is returned as it is.
    /// </summary>
    string ResolvePath(string path);
    void SetVariableValue(RuntimeVariableName variableName, RuntimeValue value);
    /// <summary>
    /// Compiles <paramref name="scriptText"/> to run in this context as a nested script.
    /// </summary>
    INestedOtterScript? CreateNestedOtterScript(string scriptText);
}
