namespace Privobex.ExecutionEngine.Parser;

/// <summary>
/// A position in a script; both numbers start at 1.
/// </summary>
public readonly record struct ScriptLocation(int LineNumber, int Column);
