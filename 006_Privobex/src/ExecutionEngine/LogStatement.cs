#nullable enable
namespace Privobex.ExecutionEngine;

/// <summary>
/// Log-Debug, Log-Information, Log-Warning or Log-Error with the text to log.
/// </summary>
public sealed class LogStatement : Statement
{
    public LogStatement(LogLevel level, string? text)
    {
        this.Level = level;
        this.Text = text ?? string.Empty;
    }

    public LogLevel Level { get; }
    public string Text { get; }

    private protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine("Log-" + this.Level + " " + ScriptWriter.FormatValue(this.Text, ScriptWriter.ValueContext.Positional) + ";");
}
