namespace Privobex.ExecutionEngine;

/// <summary>
/// continue; goes on with the next item of the innermost loop.
/// </summary>
public sealed class ContinueStatement : Statement
{
    private protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine("continue;");
}
