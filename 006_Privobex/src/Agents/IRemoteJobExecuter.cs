#nullable enable
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// Runs a <see cref="RemoteJob"/> on the agent's machine and returns what it returned.
/// </summary>
public interface IRemoteJobExecuter
{
    Task<object?> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken);
}
