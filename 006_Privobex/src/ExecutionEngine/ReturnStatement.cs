namespace Privobex.ExecutionEngine;

/// <summary>
/// return; leaves the current template, or the script.
/// </summary>
public sealed class ReturnStatement : Statement
{
    private protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine("return;");
}
