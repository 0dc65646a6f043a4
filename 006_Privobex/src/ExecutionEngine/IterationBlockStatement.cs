#nullable enable
namespace Privobex.ExecutionEngine;

/// <summary>
/// foreach $item in source { ... } runs the body once for each item of the source, with the item
/// in the iteration variable.
/// </summary>
public sealed class IterationBlockStatement : Statement
{
    public IterationBlockStatement(RuntimeVariableName iterationVariableName, string source, ScopedStatementBlock body)
    {
        this.IterationVariableName = iterationVariableName ?? throw new System.ArgumentNullException(nameof(iterationVariableName));
        this.Source = source ?? string.Empty;
        this.Body = Adopt(body, this);
    }
    public IterationBlockStatement(string iterationVariableName, string source, ScopedStatementBlock body)
        : this(RuntimeVariableName.ParseTarget(iterationVariableName), source, body)
    {
    }

    public RuntimeVariableName IterationVariableName { get; }
    public string Source { get; }
    public ScopedStatementBlock Body { get; }

    private protected override void WriteStatement(ScriptWriter writer)
    {
        writer.WriteLine("foreach " + this.IterationVariableName + " in " + ScriptWriter.FormatValue(this.Source, ScriptWriter.ValueContext.Block));
        this.Body.WriteBraced(writer);
    }
}
