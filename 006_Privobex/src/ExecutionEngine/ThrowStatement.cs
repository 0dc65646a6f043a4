#nullable enable
namespace Privobex.ExecutionEngine;

/// <summary>
/// throw [message]; logs the message as an error and fails the enclosing blocks up to the nearest
/// try.
/// </summary>
public sealed class ThrowStatement : Statement
{
    public ThrowStatement(string? errorMessage = null)
    {
        this.ErrorMessage = string.IsNullOrEmpty(errorMessage) ? null : errorMessage;
    }

    public string? ErrorMessage { get; }

    private protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine(this.ErrorMessage == null ? "throw;" : "throw " + ScriptWriter.FormatValue(this.ErrorMessage, ScriptWriter.ValueContext.Positional) + ";");
}
