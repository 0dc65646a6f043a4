namespace Privobex.ExecutionEngine;

/// <summary>
/// Printed by name in ScriptErrorInfo.ToString, e.g. [Warning].
/// </summary>
public enum ScriptErrorLevel
{
    Warning,
    Error
}
