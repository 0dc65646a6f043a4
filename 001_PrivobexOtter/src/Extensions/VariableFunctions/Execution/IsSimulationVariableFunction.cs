/*
 * Reports whether the current operation execution is a simulation as the text "true" or "false",
 * and throws when no operation execution context is present.
 */
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;

#nullable enable

namespace Privobex.Otter.Extensions.VariableFunctions.Execution;

[ScriptAlias("IsSimulation")]
[Description("Returns \"true\" if the execution is a simulation; otherwise, returns \"false\".")]
[Tag("executions")]
public sealed class IsSimulationVariableFunction : ScalarVariableFunction
{
    protected override object? EvaluateScalar(IVariableFunctionContext context)
    {
        if (context is not IOperationExecutionContext execContext)
            throw new VariableFunctionException("Execution context is not available.");

        // Any value other than false, not only true, yields "true".
        return execContext.Simulation == false
            ? "false"
            : "true";
    }
}
