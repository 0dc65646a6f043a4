#nullable enable
using System;

namespace Privobex.ExecutionEngine;

/// <summary>
/// for server|role|directory|... value { ... } runs the body in another context; a context
/// without a value (e.g. serverlock) is written for serverlock { ... }.
/// </summary>
public sealed class SetContextStatement : Statement
{
    public SetContextStatement(string contextType, string? contextValue, ScopedStatementBlock body)
    {
        if (string.IsNullOrWhiteSpace(contextType))
            throw new ArgumentNullException(nameof(contextType));

        this.ContextType = contextType;
        this.ContextValue = contextValue;
        this.Body = Adopt(body, this);
    }

    public string ContextType { get; }
    public string? ContextValue { get; }
    public ScopedStatementBlock Body { get; }

    private protected override void WriteStatement(ScriptWriter writer)
    {
        writer.WriteLine("for " + this.ContextType + (this.ContextValue == null ? string.Empty : " " + ScriptWriter.FormatValue(this.ContextValue, ScriptWriter.ValueContext.Block)));
        this.Body.WriteBraced(writer);
    }
}
