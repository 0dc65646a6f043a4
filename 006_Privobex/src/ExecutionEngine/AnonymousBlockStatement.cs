namespace Privobex.ExecutionEngine;

/// <summary>
/// A plain block { ... } that scopes and groups statements.
/// </summary>
public sealed class AnonymousBlockStatement : Statement
{
    public AnonymousBlockStatement(ScopedStatementBlock body)
    {
        this.Body = Adopt(body, this);
    }

    public ScopedStatementBlock Body { get; }

    private protected override void WriteStatement(ScriptWriter writer) => this.Body.WriteBraced(writer);
}
