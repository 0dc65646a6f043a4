/*
 * Holds a pending result that a queued execution awaits until it is handed a server, fails, or its
 * token is cancelled. Each outcome uses a Try method on a thread-pool task, so only the first
 * outcome counts.
 */
namespace Privobex.Otter.Execution.ResourcePools;

public sealed class QueuedExecutionInfo
{
    private TaskCompletionSource<ServerInfo> tcs = new();

    public QueuedExecutionInfo(int executionId, CancellationToken cancellationToken)
    {
        this.ExecutionId = executionId;

        // If the token is already cancelled, Register runs SetCanceled at once.
        cancellationToken.Register(this.SetCanceled);
    }

    public int ExecutionId { get; }
    public Task<ServerInfo> Task => this.tcs.Task;

    public void SetComplete(ServerInfo server)
    {
        System.Threading.Tasks.Task.Factory.StartNew(() => this.tcs.TrySetResult(server));
    }
    public void SetException(Exception ex)
    {
        System.Threading.Tasks.Task.Factory.StartNew(() => tcs.TrySetException(ex));
    }
    private void SetCanceled()
    {
        System.Threading.Tasks.Task.Factory.StartNew(() => tcs.TrySetCanceled());
    }

    public override string ToString() => $"Exec: {this.ExecutionId}; Task: {this.tcs.Task.Status}";
}
