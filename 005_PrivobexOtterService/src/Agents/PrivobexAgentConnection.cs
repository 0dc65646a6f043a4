/*
 * Wraps a PrivobexAgentClient as an Otter agent connection and exposes it as a process, job and
 * method executer for remote work. A connection comes from one of two factories: a direct TCP
 * agent that the service dials, or a pull agent that is looked up from the listener singleton.
 * Both dispose the client if setup fails. Service lookup, restart and restart polling all branch
 * on the platform the client reports in its environment info, so the client must be connected
 * before those calls.
 */
using System.Net.Sockets;
using System.Reflection;
using Privobex.Agents;
using Privobex.ExecutionEngine.Executer;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Extensions.Agents;
using Privobex.Otter.Extensions.Agents.Tcp;

namespace Privobex.Otter.Service.Agents;
internal sealed class PrivobexAgentConnection : AgentConnection,
    IRemoteProcessExecuter,
    IRemoteJobExecuter,
    IRemoteMethodExecuter
{
    /// <summary>
    /// Owned by this connection and disposed with it.
    /// </summary>
    private readonly PrivobexAgentClient client;
    /// <summary>
    /// Keeps the client from being disposed twice when Dispose is called again.
    /// </summary>
    private bool disposed;

    public PrivobexAgentConnection(PrivobexAgentClient client, bool simulated)
        : base(simulated)
    {
        this.client = client;
    }

    public override string Endpoint => $"{this.client.Endpoint.HostName}:{this.client.Endpoint.Port}";
    public int? ProtocolVersion => this.client?.ProtocolVersion;

    public static async ValueTask<AgentConnection> CreateAsync(TcpAgent agent, bool connect, CancellationToken cancellationToken)
    {
        var endpoint = new AgentEndpoint(agent.HostName, agent.Port, agent.EncryptionKey);
        // An agent without its own instance id falls back to the configured service-wide one.
        var client = new PrivobexAgentClient(AgentType.Hosted, endpoint, agent.InstanceId ?? OtterConfig.Agents.InstanceId);
        try
        {
            // When connect is false, the client is wrapped unconnected, so anything that reads
            // EnvironmentInfo has to wait until a connection is made.
            if (connect)
            {
                await client.ConnectAsync(agent.Isolated, agent.UserName, agent.Password, cancellationToken);
            }

            return new PrivobexAgentConnection(client, agent.Simulated);
        }
        catch
        {
            // The client is disposed here because no connection object exists yet to own it.
            client.Dispose();
            throw;
        }
    }

    public static async ValueTask<AgentConnection> CreateAsync(PullTcpAgent agent, bool connect, CancellationToken cancellationToken)
    {
        // Throws InvalidOperationException when the listener is disabled; the client is found by
        // the agent's unique id.
        var client = PrivobexAgentListener.Instance.GetAgent(AgentType.Hosted, new PullAgentHostIdentifier(agent.UniqueId));
        try
        {
            // Pull agents are always connected, unlike the TCP factory, which can skip it.
            await client.ConnectAsync(agent.Isolated, agent.UserName, agent.Password, cancellationToken);
            return new PrivobexAgentConnection(client, agent.Simulated);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync() => Task.FromResult(this.client.EnvironmentInfo);

    protected override void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
                this.client.Dispose();

            this.disposed = true;
        }
    }

    #region Specialized Executers

    Task<string?> IRemoteProcessExecuter.GetEnvironmentVariableValueAsync(string name)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));

        // The lookup goes through RemoteMethodExecuter over the client instead of calling
        // Environment locally.
        return RemoteMethodExecuter.InvokeFuncAsync(this.client, Environment.GetEnvironmentVariable, name);
    }
    IRemoteProcess IRemoteProcessExecuter.CreateProcess(RemoteProcessStartInfo startInfo) => this.client.CreateProcess(startInfo);

    Task<object?> IRemoteJobExecuter.ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken) => this.client.ExecuteJobAsync(job);

    Task<object?> IRemoteMethodExecuter.InvokeMethodAsync(MethodBase method, object instance, object[] parameters) => this.client.InvokeMethodAsync(method, instance, parameters);

    protected override ValueTask<object?> TryGetServiceInternalAsync(Type serviceType)
    {
        // The file executer is picked per call from the reported platform: Linux gets the Linux
        // variant, and every other platform gets the general one.
        if (serviceType == typeof(IFileOperationsExecuter))
        {
            if (this.client.EnvironmentInfo.Platform == PrivobexAgentPlatform.Linux)
                return new ValueTask<object?>(new RemoteLinuxFileOperationsExecuter(this.client));
            else
                return new ValueTask<object?>(new RemoteFileOperationsExecuter(this.client));
        }
        else if (serviceType == typeof(IRemoteProcessExecuter) || serviceType == typeof(IRemoteJobExecuter) || serviceType == typeof(IRemoteMethodExecuter))
        {
            // The three executer interfaces are implemented by this class, so the connection
            // returns itself.
            return new ValueTask<object?>(this);
        }
        else
        {
            return ValueTask.FromResult<object?>(null);
        }
    }

    #endregion

    protected override async Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken)
    {
        if (this.client.EnvironmentInfo.Platform != PrivobexAgentPlatform.Windows)
            throw new NotSupportedException("Hosted agent restart is currently only supported on Windows servers.");

        // The restart runs through this connection as a remote method call. The grace period is
        // cut to whole seconds, so 90.7 seconds becomes 90.
        var failure = await RemoteMethodExecuter.InvokeFuncAsync(
            this,
            WindowsServerRestarter.InitiateShutdown,
            "Otter plan requires a server restart.",
            (int)gracePeriod.TotalSeconds
        ).ConfigureAwait(false);

        // A non-empty string from the agent counts as failure; null or empty counts as success.
        if (!string.IsNullOrEmpty(failure))
        {
            throw new ExecutionFailureException("Server restart failed: " + failure);
        }
    }
    protected override async Task<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A successful reconnect means the agent is back, so the restart is treated as
            // finished.
            await this.client.ConnectAsync().ConfigureAwait(false);
            return true;
        }
        catch (AgentConnectionException ex) when (
            ex.Reason == AgentConnectionError.NotAdvertised ||
            ex.Reason == AgentConnectionError.ConnectionRefused ||
            ex.Reason == AgentConnectionError.AccessDenied
        )
        {
            // These reasons and socket errors mean the server is still down or coming up; any
            // other exception propagates to the caller.
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
