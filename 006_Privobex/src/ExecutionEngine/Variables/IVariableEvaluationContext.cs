#nullable enable
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// Resolves the variables and variable functions that OtterScript text refers to; null means
/// unknown.
/// </summary>
public interface IVariableEvaluationContext
{
    RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName);
    ValueTask<RuntimeValue?> TryGetVariableValueAsync(RuntimeVariableName variableName);
    RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments);
    ValueTask<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments);
}
