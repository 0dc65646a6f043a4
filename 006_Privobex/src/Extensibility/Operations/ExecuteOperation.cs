using System.Threading.Tasks;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// An operation that does something when it runs, with no collection or comparison.
/// </summary>
public abstract class ExecuteOperation : Operation, IExecutingOperation
{
    public abstract Task ExecuteAsync(IOperationExecutionContext context);

    /// <summary>
    /// The finished task, for an ExecuteAsync that completes synchronously.
    /// </summary>
    protected static Task Complete => Task.CompletedTask;
}
