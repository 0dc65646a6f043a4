namespace Privobex.ExecutionEngine;

/// <summary>
/// try { ... } catch { ... }: an error in the body runs the error handler instead of failing the
/// execution.
/// </summary>
public sealed class TryStatement : Statement
{
    public TryStatement(ScopedStatementBlock body, ScopedStatementBlock errorHandler)
    {
        this.Body = Adopt(body, this);
        this.ErrorHandler = Adopt(errorHandler ?? new ScopedStatementBlock(), this);
    }

    public ScopedStatementBlock Body { get; }
    public ScopedStatementBlock ErrorHandler { get; }

    private protected override void WriteStatement(ScriptWriter writer)
    {
        writer.WriteLine("try");
        this.Body.WriteBraced(writer);
        writer.WriteLine("catch");
        this.ErrorHandler.WriteBraced(writer);
    }
}
