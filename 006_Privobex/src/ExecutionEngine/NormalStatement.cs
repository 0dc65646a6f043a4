namespace Privobex.ExecutionEngine;

/// <summary>
/// force normal; sets the execution status back to Normal.
/// </summary>
public sealed class NormalStatement : Statement
{
    private protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine("force normal;");
}
