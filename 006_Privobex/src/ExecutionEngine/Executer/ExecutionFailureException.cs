#nullable enable
using System;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// Fails the statement being executed with an error that is logged by its message; with FailFast
/// the whole execution ends.
/// </summary>
public class ExecutionFailureException : Exception
{
    public ExecutionFailureException(string message)
        : this(false, message)
    {
    }
    public ExecutionFailureException(bool failFast, string message)
        : base(message)
    {
        this.FailFast = failFast;
    }

    public bool FailFast { get; }
    public bool LogMessage { get; init; } = true;
}
