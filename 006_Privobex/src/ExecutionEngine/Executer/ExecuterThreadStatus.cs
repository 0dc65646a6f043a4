#nullable enable
namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A snapshot of a running execution: its status so far and the statement it is executing, with
/// that statement's progress.
/// </summary>
public sealed class ExecuterThreadStatus(ExecutionStatus status, Statement? currentStatement, StatementProgress progress)
{
    public ExecutionStatus Status { get; } = status;
    public Statement? CurrentStatement { get; } = currentStatement;
    public int? PercentComplete { get; } = progress.PercentComplete;
    public string? Message { get; } = progress.Message;
}
