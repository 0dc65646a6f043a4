namespace Privobex.ExecutionEngine;

/// <summary>
/// error; sets the execution status to Error and goes on.
/// </summary>
public sealed class ErrorStatement : Statement
{
    private protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine("error;");
}
