/*
 * Connects the service to a remote agent over PowerShell remoting and hands out executers for that
 * agent. CreateAsync builds connection info from either a WS-Man URL or a server name, adds the
 * agent's credentials and timeout, connects a client and wraps it. File and process requests are
 * served directly by the client. Method and job requests go through a remote host that is built on
 * first use, which makes sure the agent binaries and local extensions are on the server, and is
 * then cached in remoteHost. A restart runs a shutdown through that host, then reconnects and
 * drops the cached host so the next request rebuilds it over the new client.
 */
using Privobex.Agents;
using Privobex.Agents.Hosting;
using Privobex.Agents.PowerShell;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensions.Credentials;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensions.Agents;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Otter.Extensions.Agents.Tcp;

namespace Privobex.Otter.Service.Agents;

internal sealed class PowerShellAgentConnection : AgentConnection
{
    /// <summary>
    /// Kept after creation so the client can reconnect after a restart and so Endpoint can report
    /// the URL.
    /// </summary>
    private readonly PowerShellConnectionInfo connectionInfo;
    /// <summary>
    /// Null until the first method or job request; set back to null after each completed restart.
    /// </summary>
    private ScriptableRemoteAgentHost? remoteHost;
    private bool disposed;

    private PowerShellAgentConnection(PowerShellConnectionInfo connectionInfo, PowerShellAgentClient client, bool simulated)
        : base(simulated)
    {
        this.connectionInfo = connectionInfo;
        this.Client = client;
    }

    public override string? Endpoint => this.connectionInfo.EndpointUrl;
    /// <summary>
    /// The setter is private because IsFinishedRestartingAsync swaps in a freshly connected client.
    /// </summary>
    internal PowerShellAgentClient Client { get; private set; }

    public static async ValueTask<AgentConnection> CreateAsync(PowerShellAgent agent, bool connect, CancellationToken cancellationToken)
    {
        var credentials = agent.GetCredentials();

        // A null or empty WSManUrl selects the server-name path; a non-empty value must be an
        // absolute URI or the Uri constructor throws UriFormatException.
        var uri = string.IsNullOrEmpty(agent.WSManUrl) ? null : new Uri(agent.WSManUrl, UriKind.Absolute);

        PowerShellConnectionInfo connectionInfo;
        if (uri != null)
        {
            // With no credentials both user name and password are passed as null; TimeoutMinutes
            // of 5 becomes a five-minute TimeSpan.
            connectionInfo = PowerShellConnectionInfo.Create(
                uri,
                credentials?.UserName,
                credentials?.Password,
                agent.TempPath,
                TimeSpan.FromMinutes(agent.TimeoutMinutes)
            );
        }
        else
        {
            connectionInfo = PowerShellConnectionInfo.Create(
                agent.ServerName,
                credentials?.UserName,
                credentials?.Password,
                agent.TempPath,
                TimeSpan.FromMinutes(agent.TimeoutMinutes)
            );
        }

        var client = await PowerShellAgentClient.ConnectAsync(connectionInfo).ConfigureAwait(false);
        // The cast to OtterAgent reads Simulated and throws InvalidCastException if the agent is
        // any other kind.
        return new PowerShellAgentConnection(connectionInfo, client, ((OtterAgent)agent).Simulated);
    }

    /// <summary>
    /// Builds the remote host and checks its binaries without asking for any service.
    /// </summary>
    public async Task EnsureHostedAgentAsync() => await this.GetRemoteHostAsync().ConfigureAwait(false);
    public Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync() => this.Client.GetEnvironmentInfoAsync();

    protected override async ValueTask<object?> TryGetServiceInternalAsync(Type serviceType)
    {
        if (serviceType == typeof(IFileOperationsExecuter))
            return this.Client.GetFileOps();

        if (serviceType == typeof(IRemoteProcessExecuter))
            return this.Client;

        // Method and job executers are the same host process, so both requests share one remote
        // host.
        if (serviceType == typeof(IRemoteMethodExecuter) || serviceType == typeof(IRemoteJobExecuter))
        {
            var host = await this.GetRemoteHostAsync().ConfigureAwait(false);
            return await host.GetHostProcessAsync().ConfigureAwait(false);
        }

        // Null tells the caller this connection does not offer the requested service.
        return null;
    }
    protected override void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            // Client and host are released only on an explicit Dispose, not from a finalizer; the
            // disposed flag stops a second release.
            if (disposing)
            {
                this.remoteHost?.Dispose();
                this.Client.Dispose();
            }
            this.disposed = true;
        }

        base.Dispose(disposing);
    }

    protected override async Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken)
    {
        var executer = (IRemoteMethodExecuter)await base.TryGetServiceAsync(typeof(IRemoteMethodExecuter)).ConfigureAwait(false);
        // The grace period is truncated to whole seconds, so 90.7 seconds is sent as 90; an empty
        // result means the shutdown was accepted.
        var errorMessage = await executer.InvokeFuncAsync<string, int, string>(WindowsServerRestarter.InitiateShutdown, "Otter plan requires a server restart.", (int)gracePeriod.TotalSeconds).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(errorMessage))
            throw new ExecutionFailureException("Server restart failed: " + errorMessage);
    }
    protected override async Task<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The client is replaced, not disposed; the cached remote host is released so that it
            // is built again with the new client.
            this.Client = await PowerShellAgentClient.ConnectAsync(this.connectionInfo).ConfigureAwait(false);
            var oldHost = this.remoteHost;
            this.remoteHost = null;
            oldHost?.Dispose();
            return true;
        }
        catch
        {
            // Any failure to reconnect is reported as still restarting, so the caller can check
            // again later.
            return false;
        }
    }

    /// <summary>
    /// Builds and caches the remote host on the first successful call; later calls return the same
    /// instance until a restart replaces the client.
    /// </summary>
    private async ValueTask<ScriptableRemoteAgentHost> GetRemoteHostAsync()
    {
        if (this.remoteHost == null)
        {
            // Only loaded extensions with rooted paths are used, keyed by file name without
            // extension, so a path ending in Foo.upack becomes key Foo; two files with the same
            // name make ToDictionary throw ArgumentException.
            var localExtensions = ExtensionsManager.GetExtensions().Where(f => f.LoadResult.Loaded && Privobex.IO.PathEx.IsPathRooted(f.Path)).ToDictionary(f => Path.GetFileNameWithoutExtension(Privobex.IO.PathEx.GetFileName(f.Path)));
            var localExtensionFiles = localExtensions.Values.Select(f => Privobex.IO.FileEx.GetInfo(f.Path)).Select(f => new AgentExtensionInfo(Path.GetFileNameWithoutExtension(f.Name), f.Size, f.LastWriteTimeUtc));

            var environment = await this.Client.GetEnvironmentInfoAsync();
            // If the environment comes back null the agent is assumed to be Windows.
            var platform = environment?.Platform ?? PrivobexAgentPlatform.Windows;

            // Windows gets the .exe name and the Win64 digest; every other platform gets the
            // extensionless name and the Linux digest.
            var host = new ScriptableRemoteAgentHost(
                this.Client.TempPath,
                platform == PrivobexAgentPlatform.Windows ? "Otter.Agent.exe" : "Otter.Agent",
                platform == PrivobexAgentPlatform.Windows ? AgentBinaries.Win64Digest : AgentBinaries.Linux64Digest,
                this.Client.GetFileOps(),
                this.Client
            );
            // The open delegate maps an extension name back to its local file through the
            // dictionary and opens it read-only for sequential asynchronous reading.
            await host.EnsureAgentBinariesAsync(
                () => AgentBinaries.GetAgentUpdatePackage(platform),
                localExtensionFiles,
                f => Privobex.IO.FileEx.Open(localExtensions[f].Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.SequentialScan | FileOptions.Asynchronous)
            ).ConfigureAwait(false);
            // Cached only after EnsureAgentBinariesAsync succeeds, so a failure leaves the field
            // null and the next call starts over.
            this.remoteHost = host;
        }
        return this.remoteHost;
    }
}
