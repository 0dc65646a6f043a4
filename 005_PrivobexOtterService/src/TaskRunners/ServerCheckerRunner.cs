/*
 * Periodically checks the connectivity of every active server's agent, records a status code and
 * environment details for each server in the database, and pushes agent and extension updates to
 * Privobex agents whose content digest or extension files differ from this service's. RunAsync
 * loads the servers and either scans them all at once or, in high-availability mode, scans this
 * node's share first and the rest afterwards. CheckAgentAsync deserializes each server's agent
 * configuration and sends it to a checker for its agent type. Every checker ends by adding the
 * server's ID to a shared, locked set, which WaitForServerToBeScannedAsync polls and RunAsync
 * prunes after each run.
 */
using System.ComponentModel;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.IO;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Diagnostics;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.Servers;
using Privobex.Otter.Service.Agents;
using Privobex.Serialization;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Server Checker")]
[Description("Scans servers to verify agent connectivity and automatically pushes agent updates as needed.")]
internal sealed class ServerCheckerRunner : TaskRunnerWithSubtasks<int>
{
    /// <summary>
    /// The first run starts at once and later runs follow hourly. Because the runner is not
    /// restricted to the primary node, every cluster node runs it.
    /// </summary>
    public override TimeSpan StartupDelay => TimeSpan.Zero;
    public override TimeSpan TimedInterval => TimeSpan.FromHours(1);
    public override bool ExecuteOnlyWhenPrimary => false;

    /// <summary>
    /// Lists extension files to push to an agent (full local paths in Update) and to remove from it
    /// (file names in Delete). The parameterless constructor makes both lists empty.
    /// </summary>
    private sealed class ExtensionUpdateInfo
    {
        public ExtensionUpdateInfo()
        {
            this.Delete = Update = [];
        }
        public ExtensionUpdateInfo(IEnumerable<string> update, IEnumerable<string> delete)
        {
            this.Update = update.ToList();
            this.Delete = delete.ToList();
        }

        public IReadOnlyList<string> Update { get; }
        public IReadOnlyList<string> Delete { get; }
        /// <summary>
        /// Counts are never negative, so the bitwise OR is non-zero exactly when at least one list
        /// has entries.
        /// </summary>
        public bool Any => (this.Update.Count | this.Delete.Count) != 0;
    }
    /// <summary>
    /// Log context for a single server's subtask: only the server ID is set, every other ID is
    /// null, and no header notification is shown.
    /// </summary>
    private sealed class ServerContext : IOtterLogContext
    {
        public ServerContext(int serverId)
        {
            this.ServerId = serverId;
        }

        public int? ServerId { get; }
        int? IOtterLogContext.ServerRoleId => null;
        int? IOtterLogContext.EnvironmentId => null;
        int? IOtterLogContext.JobId => null;
        bool IOtterLogContext.ShowHeaderNotification => false;
    }

    /// <summary>
    /// Takes a snapshot of a file's name, UTC last write time and length when it is constructed.
    /// </summary>
    private sealed class AgentAssemblyInfo
    {
        public AgentAssemblyInfo(FileInfo fileInfo)
        {
            this.Name = fileInfo.Name;
            this.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
            this.Length = fileInfo.Length;
        }

        public string Name { get; }
        public DateTime LastWriteTimeUtc { get; }
        public long Length { get; }
    }

    /// <summary>
    /// IDs of servers that have finished at least one scan. Every read and write locks the set
    /// itself, because scans run concurrently.
    /// </summary>
    private static readonly SortedSet<int> scannedServers = [];
    /// <summary>
    /// Polls every five seconds until the server has been marked as scanned. There is no time limit
    /// of its own; only the cancellation token ends the wait early, by throwing.
    /// </summary>
    public static async Task WaitForServerToBeScannedAsync(int serverId, CancellationToken cancellationToken)
    {
        while (true)
        {
            lock (scannedServers)
            {
                if (scannedServers.Contains(serverId))
                    break;
            }

            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(5000, cancellationToken).ConfigureAwait(false);
        }
    }

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // All agent connection records are deactivated before the listener starts, so that only
        // agents that connect after startup count as active.
        await DB.AgentConnections_DeactivateAllAsync();

        if (OtterConfig.Agents.ListenerEnabled)
        {
            // The listener starts only when a certificate thumbprint is configured. A start
            // failure is logged and not thrown, so base initialization still runs and the other
            // agent types can still be scanned.
            if (!string.IsNullOrWhiteSpace(OtterConfig.Agents.ListenerCertificateThumbprint))
            {
                try
                {
                    this.LogDebug("Starting the Privobex Agent listener...");
                    PrivobexAgentListener.Instance.Start();
                }
                catch (Exception ex)
                {
                    this.LogError("Unable to start Privobex Agent listener: " + ex.Message, ex);
                }
            }
            else
            {
                this.LogError("Agent listener is enabled but there is no certificate thumbprint assigned.");
            }
        }

        await base.InitializeAsync(cancellationToken);
    }

    protected override async Task RunAsync(object args, CancellationToken cancellationToken)
    {
        // Inactive servers are excluded, so they are never scanned or marked.
        var servers = await DB.Servers_GetServersAsync(IncludeInactive_Indicator: false);
        this.LogDebug("Checking servers...");

        if (OtterConfig.Service.HighAvailabilityMode)
        {
            await this.ScanServersWithClustering(servers);
        }
        else
        {
            var scans = new List<Task>();
            foreach (var server in servers)
            {
                // All servers are scanned at once; the run ends when every scan has finished.
                scans.Add(CheckAgentAsync(server));
            }
            await Task.WhenAll(scans);
        }

        // Marks from earlier runs persist until this step, so a server that was already scanned
        // still satisfies waiters while it is being rescanned.
        var serverIds = servers.Select(s => s.Server_Id).ToList();
        lock (scannedServers)
        {
            // This keeps only IDs of servers still returned by the query, so deleted or offline
            // servers stop satisfying WaitForServerToBeScannedAsync.
            scannedServers.RemoveWhere(i => !serverIds.Contains(i));
        }
    }

    /// <summary>
    /// Computes this node's index among the live cluster nodes, scans the servers assigned to it
    /// via i % nodeCount == myIndex first, and then scans the remaining servers.
    /// Does nothing if this node cannot be found in the cluster.
    /// </summary>
    private async Task ScanServersWithClustering(IList<Servers_Extended> servers)
    {
        var myNodeId = await ClusterManagement.ClusterNodeConfiguration.GetOrUpdateServiceId();
        if (myNodeId == null)
            return;

        var allNodes = await DB.ClusterNodes_GetNodesAsync();
        // Only live nodes with type code "S" take part. They are ordered by ID so that every node
        // computes the same index for each node from the same table.
        var nodes = allNodes
            .Where(n => n.NodeType_Code == "S" && n.Live_Indicator == true)
            .OrderBy(n => n.ClusterNode_Id)
            .ToList();

        var myIndex = -1;
        for (int i = 0; i < nodes.Count; i++)
        {
            if (nodes[i].ClusterNode_Id == myNodeId.Value)
            {
                myIndex = i;
                break;
            }
        }

        if (myIndex == -1)
            return;

        // The modulo is taken over the server list's order, so the split stays consistent across
        // nodes only while they receive the servers in the same order.
        var myServers = servers
            .Where((s, i) => (i % nodes.Count) == myIndex)
            .ToList();

        var otherServers = servers
            .Except(myServers)
            .ToList();

        var scans = new List<Task>();
        foreach (var server in myServers)
        {
            scans.Add(this.CheckAgentAsync(server));
        }
        await Task.WhenAll(scans);

        var otherScans = new List<Task>();
        foreach (var server in otherServers)
        {
            otherScans.Add(this.CheckAgentAsync(server));
        }
        await Task.WhenAll(otherScans);
    }

    private async Task CheckAgentAsync(Servers_Extended server)
    {
        // Missing properties are allowed so that older persisted configurations still deserialize.
        // A null or unrecognized agent falls through to the final branch.
        var agent = Serialization.Persistence.DeserializeFromPersistedObjectXml<OtterAgent>(server.Agent_Configuration, allowMissingProperties: true);
        if (agent is PrivobexAgentBase privobexAgent)
        {
            // Each check runs as a subtask keyed by server ID, with a ServerContext so that its
            // log entries are attached to that server.
            await this.RunSubtaskAsync(
                server.Server_Id,
                c => CheckPrivobexAgentAsync(c, server, privobexAgent),
                "Scanning " + server.Server_Name + "...",
                new ServerContext(server.Server_Id)
            );
        }
        else if (agent is SshAgent ssh)
        {
            await this.RunSubtaskAsync(
                server.Server_Id,
                c => CheckSshAgentAsync(c, server, ssh),
                "Scanning " + server.Server_Name + "...",
                new ServerContext(server.Server_Id)
            );
        }
        else if (agent is PowerShellAgent powerShell)
        {
            await this.RunSubtaskAsync(
                server.Server_Id,
                c => CheckPowerShellAgentAsync(c, server, powerShell),
                "Scanning " + server.Server_Name + "...",
                new ServerContext(server.Server_Id)
            );
        }
        else
        {
            // Only a non-demo local agent has its environment read, from the configured default
            // working directory. Every other agent that reaches this branch is given status "R"
            // with no environment information.
            var environmentInfo = agent is LocalAgent local && !local.DemoMode
                ? await AgentEnvironmentInfo.GetCurrentAsync(OtterConfig.Execution.DefaultWorkingDirectory)
                : null;

            await UpdateServerStatusAsync(server.Server_Id, "R", environmentInfo);
            MarkServerAsScanned(server.Server_Id);
        }
    }

    private static async Task CheckSshAgentAsync(
        SubtaskContext context,
        Servers_Extended server,
        SshAgent agent)
    {
        // The agent is disposed when the check ends, whatever the outcome.
        using (agent)
        {
            var endpoint = agent.HostName + ":" + agent.Port.ToString();
            // The variable is declared outside the try block so that the error status can still
            // carry any environment information gathered before the failure, for example when
            // EnsureHostedAgentAsync throws after the environment information has already been
            // read.
            AgentEnvironmentInfo environmentInfo = null;
            context.LogDebug("Beginning status check for SSH server on " + server.Server_Name + "...");
            try
            {
                context.LogDebug("Attempting to connect to SSH server at " + endpoint + "...");
                var connection = await agent.GetConnectionAsync();
                var conn = (SshAgentConnection)connection;

                // Get environment info
                environmentInfo = await conn.GetEnvironmentInfoAsync();
                await conn.EnsureHostedAgentAsync();

                await UpdateServerStatusAsync(server.Server_Id, "R", environmentInfo);
            }
            catch (Exception ex)
            {
                context.LogError("Unhandled exception trying to connect to SSH server.", ex);
                await UpdateServerStatusAsync(server.Server_Id, "E", environmentInfo);
            }
            finally
            {
                // The server is marked as scanned on success or failure, so waiters are not
                // blocked by a broken server.
                MarkServerAsScanned(server.Server_Id);
            }
        }
    }

    /// <summary>
    /// Chooses how the update check obtains its clients. A TCP agent gets new clients to its
    /// endpoint, falling back to the configured instance ID. A pull agent gets clients that the
    /// listener holds for its unique ID, which requires the listener started in InitializeAsync.
    /// </summary>
    private static Task CheckPrivobexAgentAsync(
        SubtaskContext context,
        Servers_Extended server,
        PrivobexAgentBase agent)
    {
        switch (agent)
        {
            case TcpAgent tcpAgent:
                var endpoint = tcpAgent.GetEndpoint();
                var instanceId = tcpAgent.InstanceId ?? OtterConfig.Agents.InstanceId;

                return CheckPrivobexAgentAsync(context, server, () => new PrivobexAgentClient(AgentType.Otter, endpoint, instanceId), () => new MetaAgentClient(endpoint), instanceId);

            case PullTcpAgent pullAgent:
                var id = new PullAgentHostIdentifier(pullAgent.UniqueId);

                return CheckPrivobexAgentAsync(context, server, () => PrivobexAgentListener.Instance.GetAgent(AgentType.Otter, id), () => PrivobexAgentListener.Instance.GetMetaAgent(id), OtterConfig.Agents.InstanceId);

            default:
                throw new ArgumentException("Invalid agent type.");
        }
    }

    /// <summary>
    /// Connects, compares the agent's digest and extensions, and if anything differs sends an
    /// update package through the meta agent. After the first update the loop rescans once. A
    /// second update, if needed, ends the loop without another check.
    /// </summary>
    private static async Task CheckPrivobexAgentAsync(
        SubtaskContext context,
        Servers_Extended server,
        Func<PrivobexAgentClient> getClient,
        Func<MetaAgentClient> getMetaClient,
        string instanceId)
    {
        Version privobexAgentVersion = null;
        AgentEnvironmentInfo environmentInfo = null;

        context.LogDebug("Beginning status check for agent on " + server.Server_Name + "...");

        try
        {
            // Example: the first pass finds an outdated digest, updates, sets retried and rescans.
            // If the second pass finds the agent current, it breaks. If not, it updates again and
            // breaks.
            var retried = false;

            while (true)
            {
                ExtensionUpdateInfo extensionInfo;
                bool agentNeedsUpdate;

                try
                {
                    // A fresh client is created on each pass and disposed at the end of its block,
                    // before any meta-agent update starts.
                    using var agent = getClient();
                    context.LogDebug("Attempting to connect to " + server.Server_Name + "...");
                    await agent.ConnectAsync();
                    environmentInfo = agent.EnvironmentInfo;
                    privobexAgentVersion = agent.MetaServerVersion;

                    context.LogDebug($"Connected to {server.Server_Name} (v{privobexAgentVersion}); checking status...");

                    try
                    {
                        var agentInfo = await agent.GetAgentStatusAsync();

                        context.LogDebug("Status received.", string.Join(Environment.NewLine, agentInfo.Assemblies));

                        agentNeedsUpdate = IsUpdateNeeded(agentInfo);
                        extensionInfo = GetExtensionsToUpdate(agentInfo);
                    }
                    catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.MissingAgent)
                    {
                        // A missing agent is rethrown as AgentUnavailableException, so the handler
                        // below treats it in the same way as an unavailable agent.
                        throw new AgentUnavailableException(AgentType.Otter);
                    }
                    catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.ResponseTypeMismatch)
                    {
                        // A response type mismatch forces an agent update but changes no
                        // extensions.
                        agentNeedsUpdate = true;
                        extensionInfo = new ExtensionUpdateInfo();
                    }
                }
                catch (AgentUnavailableException)
                {
                    agentNeedsUpdate = true;

                    // Every loaded extension with a rooted path is pushed and nothing is deleted,
                    // because the agent's current extensions cannot be queried.
                    if (!string.IsNullOrWhiteSpace(OtterConfig.Extensions.ExtensionsPath) && Directory.Exists(OtterConfig.Extensions.ExtensionsPath))
                    {
                        // the agent probably isn't running, so pre-emptively update extensions
                        extensionInfo = new ExtensionUpdateInfo(
                            update: ExtensionsManager.GetExtensions()
                                .Where(f => f.LoadResult.Loaded && PathEx.IsPathRooted(f.Path))
                                .Select(f => f.Path),
                            delete: []
                        );
                    }
                    else
                    {
                        extensionInfo = new ExtensionUpdateInfo();
                    }
                }

                if (agentNeedsUpdate || extensionInfo.Any)
                {
                    // Status "P" is written before the update is sent, with whatever environment
                    // information the last connection returned.
                    await UpdateServerStatusAsync(server.Server_Id, "P", environmentInfo);
                    context.Description = "Updating " + server.Server_Name + "...";

                    context.LogDebug("Update needed; connecting to meta agent...");
                    using (var metaAgent = getMetaClient())
                    {
                        await metaAgent.ConnectAsync();

                        context.LogDebug($"Connected to meta agent (v{metaAgent.MetaServerVersion}).");
                        var metaAgentInfo = await metaAgent.GetEnvironmentInfoAsync();
                        context.LogDebug($"Agent platform is {metaAgentInfo.Platform}; sending update package...");

                        // The package is chosen by the platform that the meta agent reports. The
                        // extension lists and instance ID are sent with it.
                        await metaAgent.UpdateAgentAsync(AgentType.Otter, AgentBinaries.GetAgentUpdatePackage(metaAgentInfo.Platform), extensionInfo.Update, extensionInfo.Delete, instanceId);

                        if (!retried)
                        {
                            context.LogDebug("Otter agent updated; rescanning...");
                            retried = true;
                            continue;
                        }
                        else
                        {
                            context.LogDebug("Otter agent updated.");
                            break;
                        }
                    }
                }
                else
                {
                    context.LogDebug("Agent is up to date.");
                    break;
                }
            }

            // The version stored here is the one reported by the most recent successful connection
            // in the loop.
            await UpdateServerStatusAsync(server.Server_Id, "R", environmentInfo, privobexAgentVersion?.ToString());
        }
        catch (Exception ex)
        {
            context.LogError("Unhandled exception while attempting agent update check.", ex);
            await UpdateServerStatusAsync(server.Server_Id, "E", environmentInfo, privobexAgentVersion?.ToString());
        }
        finally
        {
            MarkServerAsScanned(server.Server_Id);
        }
    }

    private async Task CheckPowerShellAgentAsync(
        SubtaskContext context,
        Servers_Extended server,
        PowerShellAgent agent)
    {
        using (agent)
        {
            try
            {
                // add in a timeout for this poll in case the endpoint blocks or hangs indefinitely
                var connect = Task.Run(async () =>
                {
                    try
                    {
                        var connection = await agent.GetConnectionAsync();
                        var conn = (PowerShellAgentConnection)connection;

                        // Ensure hosted agent is installed
                        await conn.EnsureHostedAgentAsync();

                        // Get environment info
                        var environmentInfo = await conn.GetEnvironmentInfoAsync();
                        return (ex: (Exception)null, environmentInfo);
                    }
                    catch (Exception ex)
                    {
                        return (ex, null);
                    }
                });
                // The configured value is read as minutes (hours, minutes, seconds), so a setting
                // of 5 waits five minutes.
                var timeout = Task.Delay(new TimeSpan(0, OtterConfig.Agents.PowerShellScanTimeout, 0));

                // The timeout task is a plain Task and never matches this generic type, so the
                // pattern matches only when the connection task finished first.
                if (await Task.WhenAny(connect, timeout) is Task<(Exception ex, AgentEnvironmentInfo environmentInfo)> firstCompleted)
                {
                    if (firstCompleted.Result.ex == null)
                    {
                        await UpdateServerStatusAsync(server.Server_Id, "R", firstCompleted.Result.environmentInfo);
                    }
                    else
                    {
                        context.LogError("Error scanning PowerShell agent: " + firstCompleted.Result.ex.Message, firstCompleted.Result.ex);
                        // The catch returns null environment information, so an error reported
                        // here never carries environment details.
                        await UpdateServerStatusAsync(server.Server_Id, "E", firstCompleted.Result.environmentInfo);
                    }
                }
                else
                {
                    context.LogError($"Timeout scanning PowerShell agent after {OtterConfig.Agents.PowerShellScanTimeout} minutes.");
                    await UpdateServerStatusAsync(server.Server_Id, "E");
                }
            }
            finally
            {
                MarkServerAsScanned(server.Server_Id);
            }
        }
    }

    private static void MarkServerAsScanned(int serverId)
    {
        lock (scannedServers)
        {
            scannedServers.Add(serverId);
        }
    }

    private static bool IsUpdateNeeded(HostedAgentStatus agentInfo)
    {
        // An update is needed when the digest is empty or matches neither the Win64 nor the
        // Linux64 package digest.
        return string.IsNullOrEmpty(agentInfo.ContentDigest)
            || (agentInfo.ContentDigest != AgentBinaries.Win64Digest && agentInfo.ContentDigest != AgentBinaries.Linux64Digest);
    }
    private static ExtensionUpdateInfo GetExtensionsToUpdate(HostedAgentStatus agentInfo)
    {
        // With no usable extensions path, nothing is pushed or deleted, even extensions already on
        // the agent.
        var extensionsPath = OtterConfig.Extensions.ExtensionsPath;
        if (string.IsNullOrWhiteSpace(extensionsPath) || !Directory.Exists(extensionsPath))
        {
            // nothing to update
            return new ExtensionUpdateInfo();
        }

        // Local files are keyed by file name, ignoring case. Two loaded extensions with the same
        // file name make ToDictionary throw.
        var localExtensionFiles = ExtensionsManager.GetExtensions()
            .Where(f => f.LoadResult.Loaded && PathEx.IsPathRooted(f.Path))
            .Select(f => f.Path)
            .ToDictionary(s => PathEx.GetFileName(s), FileEx.GetInfo, StringComparer.OrdinalIgnoreCase);
        var remoteExtensionFiles = agentInfo.Extensions
            .ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

        // A local file is pushed, by full path, when the agent lacks it or its size or UTC write
        // time differs. For example, the same size with a different timestamp still counts as
        // changed. Agent-side names with no local match are deleted.
        return new ExtensionUpdateInfo(
            update: localExtensionFiles
                .Select(l => (l, r: remoteExtensionFiles.GetValueOrDefault(l.Key)))
                .Where(a => a.r == null || a.r.Size != a.l.Value.Size || a.r.ModifiedTime != a.l.Value.LastWriteTimeUtc)
                .Select(a => a.l.Value.FullName),
            delete: remoteExtensionFiles
                .Where(r => !localExtensionFiles.ContainsKey(r.Key))
                .Select(r => r.Key)
        );
    }

    /// <summary>
    /// Server information is serialized only when an operating system name is present. Otherwise
    /// null is passed for both it and, by default, the agent version.
    /// </summary>
    private static Task UpdateServerStatusAsync(int serverId, string statusCode, AgentEnvironmentInfo environmentInfo = null, string agentVersion = null)
    {
        string serverInformation = null;
        if (!string.IsNullOrWhiteSpace(environmentInfo?.OperatingSystem))
        {
            serverInformation = Serialization.Persistence.SerializeToPersistedObjectXml(
                new ServerInformation { OperatingSystem = environmentInfo.OperatingSystem }
            );
        }

        return DB.Servers_UpdateServerStatusAsync(serverId, statusCode, agentVersion, serverInformation);
    }
}
