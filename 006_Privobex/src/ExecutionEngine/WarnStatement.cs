namespace Privobex.ExecutionEngine;

/// <summary>
/// warn; raises the execution status to Warning; force warn; sets it to Warning even from Error.
/// </summary>
public sealed class WarnStatement : Statement
{
    public WarnStatement(bool force = false)
    {
        this.Force = force;
    }

    public bool Force { get; }

    private protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine(this.Force ? "force warn;" : "warn;");
}
