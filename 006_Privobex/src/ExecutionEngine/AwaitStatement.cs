#nullable enable
namespace Privobex.ExecutionEngine;

/// <summary>
/// await [token]; waits for the asynchronous blocks started with that token, or for all of them.
/// </summary>
public sealed class AwaitStatement : Statement
{
    public AwaitStatement(string? token = null)
    {
        this.Token = string.IsNullOrWhiteSpace(token) ? null : token;
    }

    public string? Token { get; }

    private protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine(this.Token == null ? "await;" : "await " + this.Token + ";");
}
