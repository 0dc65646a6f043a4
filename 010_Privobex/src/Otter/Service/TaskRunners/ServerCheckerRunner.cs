/*
 * Periodically scans every registered server to record its agent status and environment in the
 * database, and pushes agent binaries and extension files to hosted agents that are out of date.
 * RunAsync loads the servers and calls CheckAgentAsync on each, either directly or through cluster
 * partitioning. CheckAgentAsync deserializes the agent configuration, then runs a per-server
 * subtask for Privobex, SSH or PowerShell agents, or records a status directly for any other
 * agent. Each check path ends by writing a status through UpdateServerStatusAsync and adding the
 * server id, under lock, to a static set that WaitForServerToBeScannedAsync polls. At the end of
 * each run, ids of servers no longer listed are removed from that set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Otter.ClusterManagement;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Diagnostics;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Service;
using Privobex.Otter.Service.Agents;
using Privobex.Serialization;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Servers;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Server Checker")]
    [Description("Scans servers to verify agent connectivity and automatically pushes agent updates as needed.")]
    internal sealed class ServerCheckerRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Ids of servers whose scan has finished at least once, whatever the outcome. The set is
        /// static, so every runner instance and every waiting caller share it, and every access
        /// locks on the set itself.
        /// </summary>
        private static readonly SortedSet<int> scannedServers = new SortedSet<int>();

        /// <summary>
        /// Runs immediately at startup, then hourly, and on every cluster node rather than only the
        /// primary; in HA mode, ScanServersWithClustering decides each node's ordering.
        /// </summary>
        public override TimeSpan StartupDelay => TimeSpan.Zero;
        public override TimeSpan? TimedInterval => TimeSpan.FromHours(1);
        public override bool ExecuteOnlyWhenPrimary => false;

        /// <summary>
        /// Polls the shared set every five seconds until serverId appears, and returns at once if
        /// the server was already scanned. A server that is never scanned keeps this waiting until
        /// the token is cancelled, which then surfaces as an OperationCanceledException from either
        /// the check or the delay.
        /// </summary>
        public static async Task WaitForServerToBeScannedAsync(int serverId, CancellationToken cancellationToken)
        {
            while (true)
            {
                // The lock is released before delaying, so scans can add ids in the meantime.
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
            // All agent connection rows are deactivated before the listener starts accepting
            // connections.
            await DB.AgentConnections_DeactivateAllAsync();

            if (OtterConfig.Agents.ListenerEnabled)
            {
                if (!string.IsNullOrWhiteSpace(OtterConfig.Agents.ListenerCertificateThumbprint))
                {
                    // Start failures are logged rather than thrown, so the base initialization
                    // below still runs.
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

        protected override async Task RunAsync(CancellationToken cancellationToken, object args)
        {
            var servers = await DB.Servers_GetServersAsync();
            this.LogDebug("Checking servers...");

            if (OtterConfig.Service.HighAvailabilityMode)
            {
                // Only live server-type cluster nodes share the work here, and this node returns
                // without scanning anything if it is not among them.
                await this.ScanServersWithClustering(servers);
            }
            else
            {
                // not in HA mode; just call CheckAgentAsync for EVERY server (no clustering = no node assignment)
                var tasks = new List<Task>();
                foreach (var server in servers)
                    tasks.Add(this.CheckAgentAsync(server));
                await Task.WhenAll(tasks);
            }

            // Pruning runs after the scans: ids of servers no longer returned by the database are
            // dropped, while ids scanned in this run stay.
            var serverIds = servers.Select(s => s.Server_Id).ToList();
            lock (scannedServers)
                scannedServers.RemoveWhere(i => !serverIds.Contains(i));
        }

        private async Task CheckAgentAsync(Servers_Extended server)
        {
            // Dispatch is by the runtime type of the deserialized agent. Both Privobex kinds (TCP
            // and pull) share one routine, while SSH and PowerShell each have their own; each runs
            // as a subtask keyed by the server id with a log context for that server.
            var agent = Persistence.DeserializeFromPersistedObjectXml<OtterAgent>(server.Agent_Configuration, true);
            if (agent is PrivobexAgentBase privobexAgent)
            {
                await base.RunSubtaskAsync(server.Server_Id, c => CheckPrivobexAgentAsync(c, server, privobexAgent), "Scanning " + server.Server_Name + "...", new ServerContext(server.Server_Id));
            }
            else if (agent is SshAgent ssh)
            {
                await base.RunSubtaskAsync(server.Server_Id, c => CheckSshAgentAsync(c, server, ssh), "Scanning " + server.Server_Name + "...", new ServerContext(server.Server_Id));
            }
            else if (agent is PowerShellAgent powerShell)
            {
                await base.RunSubtaskAsync(server.Server_Id, c => CheckPowerShellAgentAsync(c, server, powerShell), "Scanning " + server.Server_Name + "...", new ServerContext(server.Server_Id));
            }
            else
            {
                // Any other agent, including a null deserialization result, is never contacted: it
                // is recorded with status "R" at once and marked scanned. Only a non-demo
                // LocalAgent gets environment info, collected by
                // AgentEnvironmentInfo.GetCurrentAsync using the default working directory.
                AgentEnvironmentInfo info;
                if (agent is LocalAgent localAgent && !localAgent.DemoMode)
                    info = await AgentEnvironmentInfo.GetCurrentAsync(OtterConfig.Execution.DefaultWorkingDirectory);
                else
                    info = null;

                await UpdateServerStatusAsync(server.Server_Id, "R", info);
                MarkServerAsScanned(server.Server_Id);
            }
        }
        /// <summary>
        /// Connects, reads environment info, then ensures the hosted agent. Because environment
        /// info is captured first, a failure in EnsureHostedAgentAsync still reports the operating
        /// system alongside status "E". The agent is disposed when the check ends, and the server
        /// is marked scanned in every outcome.
        /// </summary>
        private static async Task CheckSshAgentAsync(TaskRunnerSubtask<int> context, Servers_Extended server, SshAgent agent)
        {
            using (agent)
            {
                string address = agent.HostName + ":" + agent.Port;
                AgentEnvironmentInfo environmentInfo = null;

                context.LogDebug("Beginning status check for SSH server on " + server.Server_Name + "...");

                try
                {
                    context.LogDebug("Attempting to connect to SSH server at " + address + "...");

                    var conn = (SshAgentConnection)await agent.GetConnectionAsync();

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
                    MarkServerAsScanned(server.Server_Id);
                }
            }
        }
        /// <summary>
        /// Adapts each Privobex agent kind into client factories for the shared check below. A
        /// TcpAgent gets fresh clients for its endpoint, with its own instance id or the configured
        /// default. A PullTcpAgent's clients come from the listener by unique id, with the
        /// configured instance id. Any other subclass throws ArgumentException.
        /// </summary>
        private static Task CheckPrivobexAgentAsync(TaskRunnerSubtask<int> context, Servers_Extended server, PrivobexAgentBase agent)
        {
            if (agent is TcpAgent tcpAgent)
            {
                var endpoint = tcpAgent.GetEndpoint();
                var instanceId = tcpAgent.InstanceId ?? OtterConfig.Agents.InstanceId;
                return CheckPrivobexAgentAsync(
                    context, server,
                    () => new PrivobexAgentClient(AgentType.Default, endpoint, instanceId),
                    () => new MetaAgentClient(endpoint),
                    instanceId);
            }
            else if (agent is PullTcpAgent pullAgent)
            {
                var id = new PullAgentHostIdentifier(pullAgent.UniqueId);
                return CheckPrivobexAgentAsync(
                    context, server,
                    () => PrivobexAgentListener.Instance.GetAgent(AgentType.Default, id),
                    () => PrivobexAgentListener.Instance.GetMetaAgent(id),
                    OtterConfig.Agents.InstanceId);
            }
            throw new ArgumentException("Invalid agent type.");
        }
        /// <summary>
        /// Checks a Privobex agent and updates it if needed, scanning at most twice. Example: the
        /// first pass finds a stale digest, so "P" is written, the package is sent and the loop
        /// rescans. If the second pass is up to date the loop breaks; otherwise a second update is
        /// sent and the loop ends without a third scan. The final status is "R", or "E" on any
        /// exception.
        /// </summary>
        private static async Task CheckPrivobexAgentAsync(TaskRunnerSubtask<int> context, Servers_Extended server, Func<PrivobexAgentClient> getClient, Func<MetaAgentClient> getMetaClient, string instanceId)
        {
            System.Version privobexAgentVersion = null;
            AgentEnvironmentInfo environmentInfo = null;

            context.LogDebug("Beginning status check for agent on " + server.Server_Name + "...");

            try
            {
                bool retried = false;

                while (true)
                {
                    bool agentNeedsUpdate;
                    ExtensionUpdateInfo extensionInfo;

                    try
                    {
                        // The factory is called once per pass, so each pass opens a fresh
                        // connection and disposes it before the meta agent is contacted.
                        using (var agent = getClient())
                        {
                            context.LogDebug("Attempting to connect to " + server.Server_Name + "...");
                            await agent.ConnectAsync();

                            // Both values live outside the loop, so the final status write and the
                            // error path report whatever the last successful connect found.
                            environmentInfo = agent.EnvironmentInfo;
                            privobexAgentVersion = agent.MetaServerVersion;
                            context.LogDebug($"Connected to {server.Server_Name} (v{privobexAgentVersion}); checking status...");

                            try
                            {
                                var info = await agent.GetAgentStatusAsync();
                                context.LogDebug("Status received.", string.Join(Environment.NewLine, info.Assemblies));

                                // The status reply drives both decisions: the agent digest must
                                // match a bundled binary, and extensions are compared file by
                                // file.
                                agentNeedsUpdate = IsUpdateNeeded(info);
                                extensionInfo = GetExtensionsToUpdate(info);
                            }
                            catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.AgentMissing)
                            {
                                // this may seem weird, but if the client connected, its the meta agent, which means the agent is "unavailable"
                                throw new AgentUnavailableException(AgentType.Default);
                            }
                            catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.IncompatibleServerVersion)
                            {
                                // An incompatible version forces an agent update but sends no
                                // extension changes on this pass; the rescan then compares
                                // extensions normally.
                                agentNeedsUpdate = true;
                                extensionInfo = new ExtensionUpdateInfo();
                            }
                        }
                    }
                    catch (AgentUnavailableException)
                    {
                        // agent is not available, so trigger an update to the meta agent and (agent)
                        agentNeedsUpdate = true;
                        // With no status reply to compare against, every loaded extension with a
                        // rooted path is sent for update and nothing is deleted.
                        if (!string.IsNullOrWhiteSpace(OtterConfig.Extensions.ExtensionsPath) && Directory.Exists(OtterConfig.Extensions.ExtensionsPath))
                        {
                            extensionInfo = new ExtensionUpdateInfo(
                                ExtensionsManager.GetExtensions().Where(f => f.LoadResult.Loaded && PathEx.IsPathRooted(f.Path))
                                .Select(f => f.Path),
                                Enumerable.Empty<string>());
                        }
                        else
                        {
                            extensionInfo = new ExtensionUpdateInfo();
                        }
                    }

                    // extensionInfo is assigned on every path that reaches here, since each
                    // handler above either assigns both values or throws.
                    if (!agentNeedsUpdate && !extensionInfo.Any)
                    {
                        // everything is good to go, so nothing more to do here
                        context.LogDebug("Agent is up to date.");
                        break;
                    }

                    // "P" is written before contacting the meta agent; if the update then fails,
                    // the outer catch overwrites it with "E".
                    await UpdateServerStatusAsync(server.Server_Id, "P", environmentInfo);

                    context.Description = "Updating " + server.Server_Name + "...";
                    context.LogDebug("Update needed; connecting to meta agent...");

                    using (var metaAgent = getMetaClient())
                    {
                        await metaAgent.ConnectAsync();
                        context.LogDebug($"Connected to meta agent (v{metaAgent.MetaServerVersion}).");

                        var metaInfo = await metaAgent.GetEnvironmentInfoAsync();
                        // The package framework comes from the meta agent's own environment
                        // report, not from the hosted agent's.
                        var bestPlatform = GetBestHostedAgentFramework(metaInfo);

                        context.LogDebug($"Agent platform is {metaInfo.Platform}/{metaInfo.Framework}; sending {bestPlatform} update package...");
                        await metaAgent.UpdateAgentAsync(AgentType.Default, AgentBinaries.GetAgentUpdatePackage(bestPlatform), extensionInfo.Update, extensionInfo.Delete, instanceId);

                        // The first update always triggers a rescan to confirm it, while the
                        // second update ends the loop unverified.
                        if (!retried)
                        {
                            context.LogDebug("Otter agent updated; rescanning...");
                            retried = true;
                        }
                        else
                        {
                            context.LogDebug("Otter agent updated.");
                            break;
                        }
                    }
                }

                // The version may still be null here, for example when both passes threw
                // AgentUnavailableException and the meta agent accepted both updates.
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
        /// <summary>
        /// Bounds the PowerShell check by PowerShellScanTimeout minutes. The delegate catches its
        /// own exceptions and returns them in a tuple, so checkTask never faults. Task.Delay
        /// returns a non-generic Task, so only checkTask matches the type test after WhenAny. On
        /// timeout the status is "E" with no environment info, and the check task is not cancelled.
        /// </summary>
        private async Task CheckPowerShellAgentAsync(TaskRunnerSubtask<int> context, Servers_Extended server, PowerShellAgent agent)
        {
            using (agent)
            {
                try
                {
                    var checkTask = Task.Run(async () =>
                    {
                        try
                        {
                            var conn = (PowerShellAgentConnection)await agent.GetConnectionAsync();

                            // The hosted agent is ensured before environment info is read, so an
                            // error in either step leaves the operating system unreported.
                            await conn.EnsureHostedAgentAsync();
                            var environmentInfo = await conn.GetEnvironmentInfoAsync();

                            return (Error: (Exception)null, EnvironmentInfo: environmentInfo);
                        }
                        catch (Exception ex)
                        {
                            return (Error: ex, EnvironmentInfo: (AgentEnvironmentInfo)null);
                        }
                    });

                    var timeoutTask = Task.Delay(TimeSpan.FromMinutes(OtterConfig.Agents.PowerShellScanTimeout));

                    if (await Task.WhenAny(checkTask, timeoutTask) is Task<(Exception Error, AgentEnvironmentInfo EnvironmentInfo)> completedTask)
                    {
                        // Reading Result does not block, because WhenAny returned this task only
                        // once it had completed.
                        var (Error, EnvironmentInfo) = completedTask.Result;

                        if (Error == null)
                        {
                            await UpdateServerStatusAsync(server.Server_Id, "R", EnvironmentInfo);
                        }
                        else
                        {
                            context.LogError("Error scanning PowerShell agent: " + Error.Message, Error);
                            await UpdateServerStatusAsync(server.Server_Id, "E", EnvironmentInfo);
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

        /// <summary>
        /// Called from finally blocks and from the direct branch, so any finished scan, successful
        /// or not, releases waiters.
        /// </summary>
        private static void MarkServerAsScanned(int serverId)
        {
            lock (scannedServers)
                scannedServers.Add(serverId);
        }

        /// <summary>
        /// An update is needed when the reported digest is null, empty, or equal to neither
        /// Net452Digest nor Net5Digest; either bundled digest counts as current, whatever the host.
        /// </summary>
        private static bool IsUpdateNeeded(HostedAgentStatus agentInfo)
        {
            return string.IsNullOrEmpty(agentInfo.ContentDigest)
                || (agentInfo.ContentDigest != AgentBinaries.Net452Digest
                && agentInfo.ContentDigest != AgentBinaries.Net5Digest);
        }

        /// <summary>
        /// Returns empty lists when the extensions path is blank or missing. Otherwise it compares
        /// loaded, rooted extensions with the agent's report by file name, case-insensitively.
        /// Example: local A (10 bytes), remote A (12 bytes) and remote B give Update=[full path of
        /// A] and Delete=[B]. Duplicate file names on either side make ToDictionary throw, which
        /// the caller reports as "E".
        /// </summary>
        private static ExtensionUpdateInfo GetExtensionsToUpdate(HostedAgentStatus agentInfo)
        {
            var extensionPath = OtterConfig.Extensions.ExtensionsPath;
            if (string.IsNullOrWhiteSpace(extensionPath) || !Directory.Exists(extensionPath))
                return new ExtensionUpdateInfo();

            var localExtensionFiles =
                ExtensionsManager.GetExtensions().Where(f => f.LoadResult.Loaded && PathEx.IsPathRooted(f.Path))
                .Select(f => f.Path)
                .ToDictionary(PathEx.GetFileName, FileEx.GetInfo, StringComparer.OrdinalIgnoreCase);

            // A remote modified time must equal the local LastWriteTimeUtc exactly, so any
            // timestamp difference causes a resend even when sizes agree.
            var remoteExtensionFiles = agentInfo.Extensions
                .ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

            return new ExtensionUpdateInfo(
                localExtensionFiles
                    .Select(l => new { Local = l, Remote = remoteExtensionFiles.GetValueOrDefault(l.Key) })
                    .Where(a => a.Remote == null || a.Remote.Size != a.Local.Value.Size || a.Remote.ModifiedTime != a.Local.Value.LastWriteTimeUtc)
                    .Select(a => a.Local.Value.FullName),
                remoteExtensionFiles
                    .Where(r => !localExtensionFiles.ContainsKey(r.Key))
                    .Select(r => r.Key)
                );
        }

        /// <summary>
        /// Holds the full paths to push and the remote names to delete. The parameterless
        /// constructor shares one empty array for both lists, and the other materializes the
        /// sequences once, so lazy queries run at construction.
        /// </summary>
        private sealed class ExtensionUpdateInfo
        {
            public ExtensionUpdateInfo()
            {
                this.Delete = this.Update = PrivobexLib.EmptyArray<string>();
            }
            public ExtensionUpdateInfo(IEnumerable<string> update, IEnumerable<string> delete)
            {
                this.Update = update.ToList();
                this.Delete = delete.ToList();
            }

            public IReadOnlyList<string> Update { get; }
            public IReadOnlyList<string> Delete { get; }
            /// <summary>
            /// Counts are never negative, so the bitwise OR is non-zero exactly when either list
            /// has an entry.
            /// </summary>
            public bool Any => (this.Update.Count | this.Delete.Count) != 0;
        }

        /// <summary>
        /// Windows hosts and hosts already reporting NetFx get the NetFx package; every other host
        /// gets the enum's default value.
        /// </summary>
        private static PrivobexAgentFramework GetBestHostedAgentFramework(MetaAgentEnvironmentInfo info)
        {
            if (info.Platform == PrivobexAgentPlatform.Windows || info.Framework == PrivobexAgentFramework.NetFx)
                return PrivobexAgentFramework.NetFx;
            else
                return default(PrivobexAgentFramework);
        }

        /// <summary>
        /// The operating system is serialized into a ServerInformation XML only when it is
        /// non-blank; otherwise null is written, as is the agent version unless a caller supplies
        /// one.
        /// </summary>
        private static Task UpdateServerStatusAsync(int serverId, string statusCode, AgentEnvironmentInfo environmentInfo = null, string agentVersion = null)
        {
            string os = null;
            if (!string.IsNullOrWhiteSpace(environmentInfo?.OperatingSystem))
            {
                os = Persistence.SerializeToPersistedObjectXml(new ServerInformation { OperatingSystem = environmentInfo.OperatingSystem });
            }

            return DB.Servers_UpdateServerStatusAsync(serverId, statusCode, agentVersion, os);
        }

        /// <summary>
        /// Log context tying subtask messages to a single server; role, environment and job ids are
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
        /// Splits servers round-robin among live server-type nodes ordered by id; with three nodes,
        /// the node at index 1 takes servers at positions 1, 4 and 7. It scans its own share first
        /// and, once that finishes, scans the remaining servers too. It returns without scanning if
        /// no node id is obtained or this node is not in the live list.
        /// </summary>
        private async Task ScanServersWithClustering(IList<Servers_Extended> servers)
        {
            var id = (await ClusterNodeConfiguration.GetOrUpdateId("S"));
            if (id == null)
                return;

            var allNodes = (await DB.ClusterNodes_GetNodesAsync())
                .Where(n => n.NodeType_Code == "S" && n.Live_Indicator)
                .OrderBy(n => n.ClusterNode_Id)
                .ToList();

            // find where we are in the list of nodes
            var myIndex = -1;
            for (var i = 0; i < allNodes.Count; i++)
            {
                if (allNodes[i].ClusterNode_Id == id.GetValueOrDefault())
                {
                    myIndex = i;
                    break;
                }
            }
            if (myIndex == -1)
            {
                // we don't have a cluster node; nothing to do!
                return;
            }

            var myServers = servers
                .Where((s, i) => i % allNodes.Count == myIndex)
                .ToList();
            var otherServers = servers.Except(myServers).ToList();

            var ourTasks = new List<Task>();
            foreach (var server in myServers)
                ourTasks.Add(this.CheckAgentAsync(server));
            await Task.WhenAll(ourTasks);

            var otherTasks = new List<Task>();
            foreach (var server in otherServers)
                otherTasks.Add(this.CheckAgentAsync(server));
            await Task.WhenAll(otherTasks);
        }
    }
}
