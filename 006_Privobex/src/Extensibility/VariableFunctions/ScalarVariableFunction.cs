#nullable enable
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// A function that returns one value.
/// </summary>
public abstract class ScalarVariableFunction : VariableFunction
{
    public sealed override RuntimeValue Evaluate(IVariableFunctionContext context) => ToRuntimeValue(this.EvaluateScalar(context));

    protected abstract object? EvaluateScalar(IVariableFunctionContext context);
}
