using System.Threading.Tasks;
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// A function that is evaluated asynchronously when the caller can wait for it.
/// </summary>
public interface IAsyncVariableFunction
{
    ValueTask<RuntimeValue> EvaluateAsync(IVariableFunctionContext context);
}
