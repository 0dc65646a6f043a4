/*
 * Base class for agents whose services come from a live connection to a remote endpoint.
 * Subclasses supply CreateConnectionAsync. GetConnectionAsync caches the first connected result
 * under a one-slot semaphore, and service lookups go through that cached connection. RestartAsync
 * asks the remote side to restart, polls until it is back, and then drops the cached connection so
 * the next request reconnects.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Otter.Extensibility.Agents;

namespace Privobex.Otter.Extensions.Agents;

/// <summary>
/// Provides a base class for agents that represent a remote connection.
/// </summary>
public abstract class ConnectingAgent : OtterAgent
{
    /// <summary>
    /// Serialises creating, reading and clearing the connection field, so concurrent callers share
    /// one connection instead of each opening their own.
    /// </summary>
    private readonly SemaphoreSlim initLock = new(1, 1);
    /// <summary>
    /// Null until first requested, and null again after a restart completes or after disposal.
    /// </summary>
    private AgentConnection? connection;
    private bool disposed;
    internal ConnectingAgent(bool simulated) : base(simulated)
    {
    }
    internal ConnectingAgent()
        : this(simulated: false)
    {
    }
    /// <summary>
    /// Gets a connection that can execute commands on the remote agent.
    /// </summary>
    /// <returns>A hot connection that is available to execute commands on the agent.</returns>
    public AgentConnection GetConnection() => this.GetConnectionAsync(CancellationToken.None).AsTask().GetAwaiter().GetResult();
    /// <summary>
    /// Gets a connection that can execute commands on the remote agent.
    /// </summary>
    /// <returns>A hot connection that is available to execute commands on the agent.</returns>
    public async ValueTask<AgentConnection> GetConnectionAsync(CancellationToken cancellationToken = default)
    {
        await this.initLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked while holding the lock, so only the first caller creates the connection and
            // later callers receive the same instance.
            if (this.connection == null)
                this.connection = await this.CreateConnectionAsync(connect: true, cancellationToken).ConfigureAwait(false);

            return this.connection;
        }
        finally
        {
            // Released in finally, so a failed or cancelled creation does not leave the lock held;
            // connection stays null and the next call tries again.
            this.initLock.Release();
        }
    }
    protected override async ValueTask<object?> GetAgentServiceInternalAsync(Type service)
        => await (await this.GetConnectionAsync(CancellationToken.None).ConfigureAwait(false)).TryGetServiceAsync(service).ConfigureAwait(false);
    protected override object? GetAgentServiceInternal(Type service)
    {
        var task = this.GetAgentServiceInternalAsync(service);
        return task.IsCompleted ? task.Result : this.GetAgentServiceInternalAsync(service).AsTask().GetAwaiter().GetResult();
    }
    /// <summary>
    /// Uses a separate, freshly connected connection to request the restart instead of the cached
    /// one, and disposes it right after the request.
    /// </summary>
    internal async Task RestartAsync(TimeSpan gracePeriod, TimeSpan minimumDelay, CancellationToken cancellationToken)
    {
        using (var oldConnection = await this.CreateConnectionAsync(connect: true, cancellationToken).ConfigureAwait(false))
        {
            await oldConnection.InitiateRestartAsync(gracePeriod, cancellationToken).ConfigureAwait(false);
        }

        // Waits at least minimumDelay before the first status probe.
        await Task.Delay(minimumDelay, cancellationToken).ConfigureAwait(false);

        // Leaves the loop only when a probe reports that the restart has finished, or when a call
        // throws, for example on cancellation.
        while (true)
        {
            // Probes are created with connect: false and are disposed after each check.
            using (var tempConnection = await this.CreateConnectionAsync(connect: false, cancellationToken).ConfigureAwait(false))
            {
                if (await tempConnection.IsFinishedRestartingAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Takes the lock so that no concurrent GetConnectionAsync can hand out the
                    // cached connection while it is being discarded.
                    await this.initLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // A failure while disposing the pre-restart connection is swallowed, so
                        // the field is still cleared.
                        try
                        {
                            this.connection?.Dispose();
                        }
                        catch
                        {
                        }

                        this.connection = null;
                        return;
                    }
                    finally
                    {
                        this.initLock.Release();
                    }
                }
            }
        }
    }
    /// <summary>
    /// connect is true when a ready connection is wanted and false for the restart probes.
    /// </summary>
    protected abstract ValueTask<AgentConnection> CreateConnectionAsync(bool connect, CancellationToken cancellationToken);
    /// <summary>
    /// The disposed flag makes repeated calls no-ops; only the cached connection is released here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !this.disposed)
        {
            this.connection?.Dispose();
            this.connection = null;
            this.disposed = true;
        }
    }
}
