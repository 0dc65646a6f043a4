#nullable enable
using Privobex.ExecutionEngine.Executer;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// How far a running operation is: a percentage (when it can tell) and a message.
/// </summary>
public sealed class OperationProgress
{
    public OperationProgress(int? percent, string? message = null)
    {
        this.Percent = percent;
        this.Message = message;
    }

    public int? Percent { get; }
    public string? Message { get; }
    public StatementProgress StatementProgress => new(this.Percent, this.Message);
}
