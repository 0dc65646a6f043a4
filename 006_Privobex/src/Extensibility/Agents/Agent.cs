#nullable enable
using System;
using System.Threading.Tasks;
using Privobex.Documentation;

namespace Privobex.Extensibility.Agents;

/// <summary>
/// How a server is reached: a persisted component that hands out the services (file operations, processes, jobs...)
/// the server supports.
/// </summary>
[Serializable]
public abstract class Agent : IDisposable
{
    public abstract RichDescription GetDescription();

    /// <summary>
    /// Gets a service, or throws <see cref="NotSupportedException"/> when the agent doesn't provide it.
    /// </summary>
    public TService GetService<TService>() where TService : class
        => this.TryGetService<TService>() ?? throw NotSupported(typeof(TService));
    public TService? TryGetService<TService>() where TService : class
        => this.GetAgentServiceInternal(typeof(TService)) as TService;
    public async ValueTask<TService> GetServiceAsync<TService>() where TService : class
        => await this.TryGetServiceAsync<TService>().ConfigureAwait(false) ?? throw NotSupported(typeof(TService));
    public async ValueTask<TService?> TryGetServiceAsync<TService>() where TService : class
        => await this.GetAgentServiceInternalAsync(typeof(TService)).ConfigureAwait(false) as TService;

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected abstract object? GetAgentServiceInternal(Type service);
    protected virtual ValueTask<object?> GetAgentServiceInternalAsync(Type service) => new(this.GetAgentServiceInternal(service));
    protected virtual void Dispose(bool disposing)
    {
    }

    private NotSupportedException NotSupported(Type service) => new($"The {this.GetType().Name} agent does not support {service.Name}.");
}
