#nullable enable
using System;

namespace Privobex.ExecutionEngine;

/// <summary>
/// set [global] $name = value;
/// </summary>
public sealed class AssignVariableStatement : Statement
{
    public AssignVariableStatement(RuntimeVariableName variableName, string? variableValue, VariableAssignmentMode mode = VariableAssignmentMode.Local)
    {
        this.VariableName = variableName ?? throw new ArgumentNullException(nameof(variableName));
        // A null value is stored as empty text, so VariableValue is never null.
        this.VariableValue = variableValue ?? string.Empty;
        this.Mode = mode;
    }
    /// <summary>
    /// The target text is parsed by RuntimeVariableName.ParseTarget, so malformed text fails before
    /// the statement exists.
    /// </summary>
    public AssignVariableStatement(string targetExpression, string? variableValue, VariableAssignmentMode mode = VariableAssignmentMode.Local)
        : this(RuntimeVariableName.ParseTarget(targetExpression), variableValue, mode)
    {
    }

    public RuntimeVariableName VariableName { get; }
    /// <summary>
    /// Built from the parsed name, so it can differ from the text that was passed in.
    /// </summary>
    public string TargetExpression => this.VariableName.ToString();
    public string VariableValue { get; }
    /// <summary>
    /// In the executer, Global writes to the root frame. Local updates the nearest frame that holds
    /// the variable, then a settable host variable, and otherwise creates it in the current frame.
    /// </summary>
    public VariableAssignmentMode Mode { get; }

    private protected override void WriteStatement(ScriptWriter writer)
    {
        writer.WriteLine("set " + (this.Mode == VariableAssignmentMode.Global ? "global " : string.Empty) + this.VariableName + " = " + ScriptWriter.FormatValue(this.VariableValue, ScriptWriter.ValueContext.Positional) + ";");
    }
}
