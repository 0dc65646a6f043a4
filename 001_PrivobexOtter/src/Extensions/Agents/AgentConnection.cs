/*
 * Describes a connection to an agent that hands out services by type and, in simulated mode, wraps
 * the file operations executer in SimulatedFileOperationsExecuter before returning it. Subclasses
 * supply the service lookup, the endpoint text, cleanup and restart handling.
 */
using Privobex.Agents;

namespace Privobex.Otter.Extensions.Agents;

#pragma warning disable PRIVOBEX0048
public abstract class AgentConnection : IDisposable
#pragma warning restore PRIVOBEX0048
{
    public bool Simulated { get; }
    public abstract string Endpoint { get; }

    /// <summary>
    /// Delegates the lookup to the subclass. A null result is returned unwrapped, and only an exact
    /// IFileOperationsExecuter request is wrapped when Simulated is set.
    /// </summary>
    public async ValueTask<object?> TryGetServiceAsync(Type serviceType)
    {
        var service = await this.TryGetServiceInternalAsync(serviceType).ConfigureAwait(false);
        if (service != null && this.Simulated && serviceType == typeof(IFileOperationsExecuter))
            return new SimulatedFileOperationsExecuter((IFileOperationsExecuter)service);
        else
            return service;
    }
    public void Dispose()
    {
        this.Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected abstract ValueTask<object?> TryGetServiceInternalAsync(Type serviceType);
    protected AgentConnection(bool simulated)
    {
        this.Simulated = simulated;
    }


#pragma warning disable PRIVOBEX0048
    protected virtual void Dispose(bool disposing)
#pragma warning restore PRIVOBEX0048
    {
    }
#pragma warning disable PRIVOBEX0050
    protected internal abstract Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken);
    protected internal abstract Task<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken);
#pragma warning restore PRIVOBEX0050
}
