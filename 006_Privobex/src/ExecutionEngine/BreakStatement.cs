namespace Privobex.ExecutionEngine;

/// <summary>
/// break; leaves the innermost loop.
/// </summary>
public sealed class BreakStatement : Statement
{
    private protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine("break;");
}
