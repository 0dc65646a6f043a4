#nullable enable
namespace Privobex.ExecutionEngine.Parser;

/// <summary>
/// A problem found while compiling a script.
/// </summary>
public sealed class ScriptErrorInfo(ScriptErrorLevel level, string message, ScriptLocation? location)
{
    public ScriptErrorLevel Level { get; } = level;
    public string Message { get; } = message;
    public ScriptLocation? Location { get; } = location;
    public int? LineNumber => this.Location?.LineNumber;

    /// <summary>
    /// Without a location the line prints as -1, e.g. "[Warning] Line -1: text".
    /// </summary>
    public override string ToString() => $"[{this.Level}] Line {this.LineNumber ?? -1}: {this.Message}";
}
