namespace Privobex.ExecutionEngine;

/// <summary>
/// The outcome of a statement or an execution, from best to worst. Fault ends the execution.
/// </summary>
public enum ExecutionStatus
{
    Normal,
    Warning,
    Error,
    Fault
}
