#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// A variable function call such as $Name(arg1, arg2) or @Range(1, 3).
/// </summary>
public sealed class FunctionTextValue : TextValueFragment
{
    public FunctionTextValue(RuntimeVariableName functionName, IEnumerable<TextValueFragment> arguments)
    {
        this.FunctionName = functionName ?? throw new ArgumentNullException(nameof(functionName));
        this.Arguments = new ScriptArray<TextValueFragment>(arguments);
    }

    public RuntimeVariableName FunctionName { get; }
    public ScriptArray<TextValueFragment> Arguments { get; }

    internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
    {
        var args = new List<RuntimeValue>(this.Arguments.Count);
        // All arguments are evaluated in order before the function is looked up.
        foreach (var arg in this.Arguments)
            args.Add(await arg.EvaluateAsync(context).ConfigureAwait(false));

        // A null from the context means no function of that name; this is an error, not an empty
        // value.
        return await context.TryEvaluateFunctionAsync(this.FunctionName, args).ConfigureAwait(false)
            ?? throw new VariableEvaluationException($"Unknown variable function {this.FunctionName}.");
    }

    /// <summary>
    /// Each argument goes through FormatItem, so text holding commas or parentheses is quoted and
    /// reads back as one argument.
    /// </summary>
    public override string ToString() => this.FunctionName + "(" + string.Join(", ", this.Arguments.Select(ProcessedString.FormatItem)) + ")";
}
