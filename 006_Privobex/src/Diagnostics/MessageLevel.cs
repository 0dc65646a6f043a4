namespace Privobex.Diagnostics;

/// <summary>
/// The severity of a log message; the numeric values are stored in the database.
/// </summary>
public enum MessageLevel
{
    Debug = 0,
    Information = 10,
    Warning = 20,
    Error = 30
}
