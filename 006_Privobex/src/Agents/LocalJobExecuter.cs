#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// Runs jobs in this process.
/// </summary>
public sealed class LocalJobExecuter : IRemoteJobExecuter
{
    public Task<object?> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Returns the job's own task, so its errors and cancellation pass straight through.
        return job.ExecuteAsync(cancellationToken);
    }
}
