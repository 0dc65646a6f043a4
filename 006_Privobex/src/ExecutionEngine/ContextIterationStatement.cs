#nullable enable
using System;

namespace Privobex.ExecutionEngine;

/// <summary>
/// foreach server in source { ... } runs the body once in the context of each item of the source.
/// </summary>
public sealed class ContextIterationStatement : Statement
{
    public ContextIterationStatement(string contextType, string source, ScopedStatementBlock body)
    {
        if (string.IsNullOrWhiteSpace(contextType))
            throw new ArgumentNullException(nameof(contextType));

        this.ContextType = contextType;
        this.Source = source ?? string.Empty;
        this.Body = Adopt(body, this);
    }

    public string ContextType { get; }
    public string Source { get; }
    public ScopedStatementBlock Body { get; }

    private protected override void WriteStatement(ScriptWriter writer)
    {
        writer.WriteLine("foreach " + this.ContextType + " in " + ScriptWriter.FormatValue(this.Source, ScriptWriter.ValueContext.Block));
        this.Body.WriteBraced(writer);
    }
}
