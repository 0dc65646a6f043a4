namespace Privobex.ExecutionEngine;

/// <summary>
/// fail; ends the execution with a Fault status.
/// </summary>
public sealed class FailStatement : Statement
{
    private protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine("fail;");
}
