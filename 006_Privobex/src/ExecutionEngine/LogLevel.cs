namespace Privobex.ExecutionEngine;

/// <summary>
/// The level of an execution log message; the values match Privobex.Diagnostics.MessageLevel.
/// </summary>
public enum LogLevel
{
    Debug = 0,
    Information = 10,
    Warning = 20,
    Error = 30
}
