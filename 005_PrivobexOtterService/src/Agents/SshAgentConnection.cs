/*
 * Connects to a remote agent over SSH and supplies executers for it. CreateAsync turns the agent's
 * stored credential into password or private-key SSH credentials, connects a client and wraps it.
 * File requests, including Linux file operations, and process requests go straight to the client.
 * Method and job requests use a remote host built on first use, which makes sure agent binaries
 * and local extensions are on the server and is then kept in remoteHost for the life of the
 * connection. Both restart members throw, so a restart cannot be requested.
 */
using Privobex.Agents;
using Privobex.Agents.Hosting;
using Privobex.Agents.Ssh;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensions.Agents;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Ssh;

namespace Privobex.Otter.Service.Agents;

internal sealed class SshAgentConnection : AgentConnection
{
    /// <summary>
    /// Supplies host name and port for Endpoint.
    /// </summary>
    private readonly SshConnectionInfo connectionInfo;
    /// <summary>
    /// Null until the first method or job request; never reset, because the client is never
    /// replaced.
    /// </summary>
    private ScriptableRemoteAgentHost? remoteHost;
    private bool disposed;

    private SshAgentConnection(SshAgentClient client, SshConnectionInfo connectionInfo, bool simulated)
        : base(simulated)
    {
        this.connectionInfo = connectionInfo;
        this.Client = client;
    }

    internal SshAgentClient Client { get; }
    /// <summary>
    /// A host name of build01 on port 22 gives build01:22.
    /// </summary>
    public override string? Endpoint => $"{this.connectionInfo.HostName}:{this.connectionInfo.Port}";

    public static async ValueTask<AgentConnection> CreateAsync(SshAgent agent, bool connect, CancellationToken cancellationToken)
    {
        var sshCredentials = GetSshCredentials(agent);
        // sshCredentials may be null, in which case the connection info carries no credentials.
        var info = new SshConnectionInfo(agent.HostName, agent.TempPath, sshCredentials, null, agent.Port);
        // The cancellation token is passed only to the connect step.
        var client = await SshAgentClient.ConnectAsync(info, cancellationToken).ConfigureAwait(false);
        // The cast to OtterAgent reads Simulated and throws InvalidCastException for any other
        // agent type.
        return new SshAgentConnection(client, info, ((OtterAgent)agent).Simulated);
    }

    public async Task EnsureHostedAgentAsync() => await this.GetRemoteHostAsync().ConfigureAwait(false);
    public Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync() => this.Client.GetEnvironmentInfoAsync();
    protected override void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                this.remoteHost?.Dispose();
                this.Client.Dispose();
            }
            this.disposed = true;
        }

        base.Dispose(disposing);
    }

    protected override async ValueTask<object?> TryGetServiceInternalAsync(Type serviceType)
    {
        // Generic and Linux file-operation requests both get the same object from the client.
        if (serviceType == typeof(Privobex.Agents.IFileOperationsExecuter) || serviceType == typeof(ILinuxFileOperationsExecuter))
            return this.Client.GetFileOps();

        if (serviceType == typeof(IRemoteProcessExecuter))
            return this.Client;

        // Method and job executers share one host process.
        if (serviceType == typeof(IRemoteMethodExecuter) || serviceType == typeof(Privobex.Agents.IRemoteJobExecuter))
        {
            var host = await this.GetRemoteHostAsync().ConfigureAwait(false);
            return await host.GetHostProcessAsync().ConfigureAwait(false);
        }

        return null;
    }

    protected override Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken)
    {
        // Callers must not request a restart for SSH agents; both restart members throw
        // NotSupportedException.
        throw new NotSupportedException("SSH agents cannot currently be restarted.");
    }
    protected override Task<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken)
    {
        throw new NotSupportedException("SSH agents cannot currently be restarted.");
    }

    private static SshCredentials? GetSshCredentials(SshAgent agent)
    {
        // Any credential other than username/password or private key, including none, yields null.
        var sc = SecureCredentials.TryCreate(agent.CredentialName, new CredentialResolutionContext(null, null));
        switch (sc)
        {
            case UsernamePasswordCredentials up:
                return new SshPasswordCredentials(up.UserName, up.Password);
            case PrivateKeyCredentials pk:
                return new SshPrivateKeyCredentials(pk.UserName, pk.PrivateKey, pk.Passphrase);
            default:
                return null;
        }
    }
    /// <summary>
    /// Cached after the first successful call; the binaries and extensions are only checked once per
    /// connection.
    /// </summary>
    private async ValueTask<ScriptableRemoteAgentHost> GetRemoteHostAsync()
    {
        if (this.remoteHost == null)
        {
            var localExtensions = ExtensionsManager.GetExtensions().Where(f => f.LoadResult.Loaded && Privobex.IO.PathEx.IsPathRooted(f.Path)).ToDictionary(f => Path.GetFileNameWithoutExtension(Privobex.IO.PathEx.GetFileName(f.Path)));
            var localExtensionFiles = localExtensions.Values.Select(f => Privobex.IO.FileEx.GetInfo(f.Path)).Select(f => new AgentExtensionInfo(Path.GetFileNameWithoutExtension(f.Name), f.Size, f.LastWriteTimeUtc));

            var environment = await this.Client.GetEnvironmentInfoAsync();
            // If the environment comes back null the agent is assumed to be Linux, the opposite
            // default from the PowerShell connection.
            var platform = environment?.Platform ?? PrivobexAgentPlatform.Linux;

            // Only Linux gets the extensionless name and Linux digest; every other platform is
            // treated as Windows.
            var host = new ScriptableRemoteAgentHost(
                this.Client.TempPath,
                platform == PrivobexAgentPlatform.Linux ? "Otter.Agent" : "Otter.Agent.exe",
                platform == PrivobexAgentPlatform.Linux ? AgentBinaries.Linux64Digest : AgentBinaries.Win64Digest,
                this.Client.GetFileOps(),
                this.Client
            );
            // Extension files are streamed from the local paths held in localExtensions, looked up
            // by name.
            await host.EnsureAgentBinariesAsync(
                () => AgentBinaries.GetAgentUpdatePackage(platform),
                localExtensionFiles,
                f => Privobex.IO.FileEx.Open(localExtensions[f].Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.SequentialScan | FileOptions.Asynchronous)
            ).ConfigureAwait(false);
            // Set only after the binaries check succeeds, so a failed attempt is retried on the
            // next call.
            this.remoteHost = host;
        }
        return this.remoteHost;
    }
}
