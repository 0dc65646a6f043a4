#nullable enable
using System;

namespace Privobex.ExecutionEngine;

/// <summary>
/// global $name = value; declares a variable in the script's root scope unless one of that name
/// is already there.
/// </summary>
public sealed class DeclareGlobalStatement : Statement
{
    public DeclareGlobalStatement(RuntimeVariableName variableName, string? variableValue)
    {
        this.VariableName = variableName ?? throw new ArgumentNullException(nameof(variableName));
        this.VariableValue = variableValue;
    }

    public RuntimeVariableName VariableName { get; }
    public string? VariableValue { get; }

    private protected override void WriteStatement(ScriptWriter writer)
    {
        writer.WriteLine("global " + this.VariableName + (this.VariableValue == null ? string.Empty : " = " + ScriptWriter.FormatValue(this.VariableValue, ScriptWriter.ValueContext.Positional)) + ";");
    }
}
