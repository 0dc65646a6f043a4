#nullable enable
using System.Collections;
using System.Linq;
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// A function that returns a list.
/// </summary>
public abstract class VectorVariableFunction : VariableFunction
{
    /// <summary>
    /// A null result becomes an empty list, and each element goes through ToRuntimeValue, so nested
    /// lists and maps keep their shape.
    /// </summary>
    public sealed override RuntimeValue Evaluate(IVariableFunctionContext context)
        => new((this.EvaluateVector(context) ?? Enumerable.Empty<object>()).Cast<object?>().Select(ToRuntimeValue).ToList());

    protected abstract IEnumerable EvaluateVector(IVariableFunctionContext context);
}
