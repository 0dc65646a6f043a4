#nullable enable
using System;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// A variable reference: $name, @name or %name. With no variable of that name, a variable
/// function of that name is called without arguments, so $ServerName works like $ServerName().
/// </summary>
public sealed class VariableTextValue : TextValueFragment
{
    public VariableTextValue(RuntimeVariableName variableName)
    {
        this.VariableName = variableName ?? throw new ArgumentNullException(nameof(variableName));
    }

    public RuntimeVariableName VariableName { get; }

    internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
    {
        return await context.TryGetVariableValueAsync(this.VariableName).ConfigureAwait(false)
            ?? await context.TryEvaluateFunctionAsync(this.VariableName, []).ConfigureAwait(false)
            ?? throw new VariableEvaluationException($"Could not resolve variable {this.VariableName}.");
    }

    public override string ToString() => this.VariableName.ToString();
}
