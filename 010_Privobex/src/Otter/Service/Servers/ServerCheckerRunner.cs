/*
 * Checks the agent connection of every stored server, with no startup delay and then on an hourly
 * interval, and pushes agent files and extensions where they differ from the local copies.
 * RunAsync deserializes each server's agent configuration and starts one subtask per server,
 * choosing a hosted-agent, SSH or PowerShell check by the agent's type. Any other agent type is
 * set Ready at once. Each check writes a status through a new data Context and, whatever the
 * outcome, adds the server id to a static set. WaitForServerToBeScannedAsync polls that set, and
 * each run removes ids of servers that no longer exist.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Extensibility.Credentials;
using Privobex.IO;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Diagnostics;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Serialization;
using Privobex.Ssh;
using Privobex.Otter.Extensions.Agents;

namespace Privobex.Otter.Service.Servers
{
    [DisplayName("Server Checker")]
    [Description("Scans servers to verify agent connectivity and automatically pushes agent updates as needed.")]
    internal sealed class ServerCheckerRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Shared by all runner instances and guarded by locking the set itself. An id is added
        /// when a check finishes and stays until its server disappears from the server list, so it
        /// survives across runs.
        /// </summary>
        private static readonly SortedSet<int> scannedServers = new SortedSet<int>();
        /// <summary>
        /// File names resolved against this assembly's directory by GetAgentAssemblyPaths.
        /// IsUpdateNeeded compares the agent's reported files against exactly this list, so adding
        /// or removing a name changes what counts as up to date.
        /// </summary>
        private static readonly string[] AgentAssemblyNames = new[] { "Otter.Agent.exe", "Otter.Agent.exe.config", "Privobex.SDK.dll", "OtterCoreEx.dll", "PrivobexLib.dll", "Privobex.Agents.dll", "Privobex.Agents.Client.dll", "Privobex.ExecutionEngine.dll", "Newtonsoft.Json.dll", "System.ValueTuple.dll", "System.Threading.Tasks.Extensions.dll", "System.Runtime.CompilerServices.Unsafe.dll", "System.Management.Automation.dll" };
        /// <summary>
        /// Subset sent to PowerShell agents: it lacks the agent executable, its config and
        /// System.Management.Automation.dll.
        /// </summary>
        private static readonly string[] PowerShellAgentAssemblyNames = new[] { "Privobex.SDK.dll", "OtterCoreEx.dll", "PrivobexLib.dll", "Privobex.Agents.dll", "Privobex.Agents.Client.dll", "Privobex.ExecutionEngine.dll", "Newtonsoft.Json.dll", "System.ValueTuple.dll", "System.Threading.Tasks.Extensions.dll", "System.Runtime.CompilerServices.Unsafe.dll" };

        public override TimeSpan StartupDelay => TimeSpan.Zero;
        public override TimeSpan? TimedInterval => TimeSpan.FromHours(1);

        /// <summary>
        /// Polls every five seconds until the id appears. It returns at once if any earlier run
        /// already marked the server, and it has no timeout of its own: only the token ends the
        /// wait, by throwing.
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

        protected override async Task RunAsync(CancellationToken cancellationToken, object args)
        {
            var servers = await new Context(cancellationBehavior: false).Servers_GetServersAsync();
            this.LogDebug("Checking servers...");
            foreach (var server in servers)
            {
                // Type tests run in order, so an agent that is an IHostedAgent takes the hosted
                // path even if it matches a later type. A null result matches none and falls to
                // the else branch.
                var agent = Persistence.DeserializeFromPersistedObjectXml(server.Agent_Configuration);
                if (agent is IHostedAgent hostedAgent)
                {
                    var endpoint = hostedAgent.GetEndpoint();

                    // When the agent has no instance id of its own, the globally configured one is
                    // used.
                    this.StartSubtask<int>(server.Server_Id, c => CheckAgentAsync(c, server, endpoint, hostedAgent.InstanceId ?? OtterConfig.Agents.InstanceId), $"Scanning {server.Server_Name}...", new ServerContext(server.Server_Id));
                }
                else if (agent is SshAgent sshAgent)
                {
                    this.StartSubtask<int>(server.Server_Id, c => CheckSshAgentAsync(c, server, sshAgent), $"Scanning {server.Server_Name}...", new ServerContext(server.Server_Id));
                }
                else if (agent is PowerShellAgent powerShellAgent)
                {
                    this.StartSubtask<int>(server.Server_Id, c => CheckPowerShellAgentAsync(c, server, powerShellAgent), $"Scanning {server.Server_Name}...", new ServerContext(server.Server_Id));
                }
                else
                {
                    // No connection is attempted for these agents; they are reported Ready and
                    // marked scanned immediately, so waiters are released.
                    await new Context(cancellationBehavior: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Ready, null);
                    MarkServerAsScanned(server.Server_Id);
                }
            }

            // Pruning runs after the subtasks are started, so it only drops ids whose servers were
            // not returned by this run's query.
            var serverIds = servers.Select(s => s.Server_Id).ToList();
            lock (scannedServers)
            {
                scannedServers.RemoveWhere(i => !serverIds.Contains(i));
            }
        }

        /// <summary>
        /// Checks connectivity only; no update is pushed. The status becomes Ready when a session
        /// opens and Error on any exception. Because the early return sits inside the try, the
        /// finally block still marks the server as scanned.
        /// </summary>
        private async Task CheckSshAgentAsync(TaskRunnerSubtask<int> context, Data.Tables.Servers_Extended server, SshAgent agent)
        {
            var hostName = $"{agent.HostName}:{agent.Port}";

            context.LogDebug($"Beginning status check for SSH server on {server.Server_Name}...");

            try
            {
                context.LogDebug($"Attempting to connect to SSH server at {hostName}...");

                var credentials = agent.GetCredentials();
                var privateKeyCredentials = credentials as PrivateKeyCredentials;
                var usernamePasswordCredentials = credentials as UsernamePasswordCredentials;
                // In this case no status is written, so the server keeps whatever status it had
                // before.
                if (privateKeyCredentials == null && usernamePasswordCredentials == null)
                {
                    context.LogWarning($"Credentials for connection for SSH server on {server.Server_Name} where not Private Key or Username/Password credentials.");
                    return;
                }

                SshCredentials creds;

                // Private-key credentials are used when the credentials object is of that type;
                // otherwise the username and password are used.
                if (privateKeyCredentials != null)
                    creds = new SshPrivateKeyCredentials(privateKeyCredentials.UserName, privateKeyCredentials.PrivateKey, privateKeyCredentials.Passphrase);
                else
                    creds = new SshPasswordCredentials(usernamePasswordCredentials.UserName, usernamePasswordCredentials.Password);

                // The session is disposed straight away; opening it is the whole check.
                using (await SshSession.ConnectAsync(new SshHostAddress(agent.HostName, agent.Port), creds))
                {
                    context.LogDebug($"Connected to {hostName}. SSH server is OK.");
                }

                await new Context(cancellationBehavior: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Ready, null);
            }
            catch (Exception ex)
            {
                context.LogError("Unhandled exception trying to connect to SSH server.", ex.ToString());
                await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Error, null);
            }
            finally
            {
                MarkServerAsScanned(server.Server_Id);
            }
        }

        /// <summary>
        /// Connects, reads the agent status and decides whether agent files or extensions must be
        /// pushed through the meta agent. After a first push the loop rescans once. For example, an
        /// outdated agent is updated, and the second pass either finds it current and breaks, or
        /// pushes again and stops. So at most two pushes happen per check.
        /// </summary>
        private async Task CheckAgentAsync(TaskRunnerSubtask<int> context, Data.Tables.Servers_Extended server, AgentEndpoint endpoint, string instanceId)
        {
            // Declared outside the loop so the final status, including the Error status, can carry
            // the last version read. It stays null if no connection succeeded.
            Version serverVersion = null;

            context.LogDebug($"Beginning status check for agent on {server.Server_Name}...");
            try
            {
                try
                {
                    bool rescanned = false;
                    while (true)
                    {
                        bool agentUpdateNeeded;
                        ExtensionUpdateInfo extensionsToUpdate;
                        try
                        {
                            using (var client = new PrivobexAgentClient(AgentType.Otter, endpoint, instanceId))
                            {
                                context.LogDebug($"Attempting to connect to agent at {endpoint}...");
                                await client.ConnectAsync();
                                serverVersion = client.MetaServerVersion;

                                context.LogDebug($"Connected to {endpoint} (v{serverVersion}); checking status...");
                                try
                                {
                                    var agentInfo = await client.GetAgentStatusAsync();
                                    context.LogDebug("Status received.", string.Join(Environment.NewLine, agentInfo.Assemblies));
                                    agentUpdateNeeded = IsUpdateNeeded(agentInfo);
                                    extensionsToUpdate = GetExtensionsToUpdate(agentInfo);
                                }
                                catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.IncorrectInstance)
                                {
                                    // don't spam client with connection attempts when it's pointed to another otter
                                    throw;
                                }
                                catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.ProtocolVersionTooOld)
                                {
                                    // this will ultimately prompt an update
                                    agentUpdateNeeded = true;
                                    // Empty extension info, so only the agent files are pushed in
                                    // this case.
                                    extensionsToUpdate = new ExtensionUpdateInfo();
                                }
                            }
                        }
                        catch (AgentUnavailableException)
                        {
                            // if the agent doesn't exist, provision it and connect
                            agentUpdateNeeded = true;

                            // An unavailable agent gets every loaded extension that has a rooted
                            // path, and nothing is deleted.
                            if (!String.IsNullOrWhiteSpace(OtterConfig.Extensions.ExtensionsPath) && Directory.Exists(OtterConfig.Extensions.ExtensionsPath))
                            {
                                var localExtensions = ExtensionsManager.GetExtensions().Where(f => f.LoadResult.Loaded && PathEx.IsPathRooted(f.Path));
                                extensionsToUpdate = new ExtensionUpdateInfo(localExtensions.Select(f => f.Path), Enumerable.Empty<string>());
                            }
                            else
                            {
                                extensionsToUpdate = new ExtensionUpdateInfo();
                            }
                        }

                        // With nothing to push, the loop ends and the status below becomes Ready.
                        if (!agentUpdateNeeded && !extensionsToUpdate.Any)
                        {
                            this.LogDebug("Agent is up to date.");
                            break;
                        }

                        // Status is set to Updating before the push, so a failed push leaves Error
                        // rather than Updating, because the outer catch overwrites it.
                        await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Updating, null);
                        context.Description = $"Updating {server.Server_Name}...";

                        this.LogDebug("Update needed; connecting to meta agent...");

                        using (var metaClient = new MetaAgentClient(endpoint))
                        {
                            await metaClient.ConnectAsync();
                            context.LogDebug($"Connected to meta agent (v{metaClient.MetaServerVersion}); updating Otter agent...");
                            await metaClient.UpdateAgentAsync(AgentType.Otter, GetAgentAssemblyPaths(), extensionsToUpdate.Update, extensionsToUpdate.Delete, instanceId);
                        }

                        // Only the first push triggers a rescan. The rescan also confirms that the
                        // pushed files now match.
                        if (!rescanned)
                        {
                            context.LogDebug("Otter agent updated; rescanning...");
                            rescanned = true;
                            continue;
                        }

                        context.LogDebug("Otter agent updated.");
                        break;
                    }

                    // serverVersion comes from the last successful connection, which may be the
                    // connection made before the push.
                    await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Ready, serverVersion?.ToString());
                }
                catch (Exception ex)
                {
                    // Also reached by the rethrown IncorrectInstance error and by failures in the
                    // meta agent push.
                    context.LogError("Unhandled exception while attempting agent update check.", ex);
                    await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Error, serverVersion?.ToString());
                }
            }
            finally
            {
                MarkServerAsScanned(server.Server_Id);
            }
        }

        /// <summary>
        /// Runs the PowerShell agent's own check-and-update in a background task and races it
        /// against a timeout set in minutes. Failures are returned as a value instead of thrown, so
        /// the two outcomes can be told apart by task type. Error is written on failure or timeout,
        /// and the server is always marked scanned.
        /// </summary>
        private async Task CheckPowerShellAgentAsync(TaskRunnerSubtask<int> context, Data.Tables.Servers_Extended server, PowerShellAgent agent)
        {
            using (agent)
            {
                try
                {
                    var agentUpdateTask = Task.Run(async () =>
                    {
                        try
                        {
                            // Paths are resolved against the directory of the assembly that
                            // defines this runner.
                            await agent.CheckAndUpdateAgent(PowerShellAgentAssemblyNames.Select(n => Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), n)));
                            return null;
                        }
                        catch (Exception ex)
                        {
                            return ex;
                        }
                    });

                    // The constructor arguments are hours, minutes and seconds, so the configured
                    // value is read as minutes.
                    var timeoutTask = Task.Delay(new TimeSpan(0, OtterConfig.Agents.PowerShellScanTimeout, 0));

                    var completedTask = await Task.WhenAny(agentUpdateTask, timeoutTask);
                    // Only the update task is a Task<Exception>; the delay is a plain Task, so
                    // this test identifies which one finished first.
                    if (completedTask is Task<Exception> task)
                    {
                        var ex = task.Result;
                        if (ex == null)
                        {
                            await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Ready, null);
                        }
                        else
                        {
                            context.LogError("Error scanning PowerShell agent: " + ex.Message, ex);
                            await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Error, null);
                        }
                    }
                    else
                    {
                        context.LogError($"Timeout scanning PowerShell agent after {OtterConfig.Agents.PowerShellScanTimeout} minutes.");
                        await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Error, null);
                    }
                }
                finally
                {
                    MarkServerAsScanned(server.Server_Id);
                }
            }
        }

        /// <summary>
        /// Adding an id that is already present leaves the set unchanged.
        /// </summary>
        private static void MarkServerAsScanned(int serverId)
        {
            lock (scannedServers)
            {
                scannedServers.Add(serverId);
            }
        }

        /// <summary>
        /// Returns true unless the agent reports the same set of file names as the local list, each
        /// with an equal UTC write time and size. For example, with 13 local files and 13 reported
        /// files where one name differs, the join yields 12 pairs and an update is needed. A
        /// missing status or file list also means an update is needed.
        /// </summary>
        private static bool IsUpdateNeeded(HostedAgentStatus agentInfo)
        {
            if (agentInfo?.Files == null)
                return true;

            var localAgentAssemblies = GetAgentAssemblyPaths().Select(f => new FileInfo(f)).ToList();
            if (localAgentAssemblies.Count != agentInfo.Files.Count)
                return true;

            var joined = localAgentAssemblies.Join(agentInfo.Files, l => l.Name, a => a.Name, (l, a) => (Local: l, Agent: a)).ToList();
            if (joined.Count != localAgentAssemblies.Count)
                return true;

            // Timestamps must match exactly; any difference, even a fraction of a second, triggers
            // a full push.
            return !joined.All(a => a.Local.LastWriteTimeUtc == a.Agent.Time.UtcDateTime && a.Local.Length == a.Agent.Size);
        }

        /// <summary>
        /// Compares loaded local extensions with those reported by the agent, matching file names
        /// without regard to case. Update holds the full local paths of extensions that are missing
        /// on the agent or differ in size or write time. Delete holds the names of agent files with
        /// no local counterpart. Both lists are empty when no extensions directory is configured or
        /// it does not exist.
        /// </summary>
        private static ExtensionUpdateInfo GetExtensionsToUpdate(HostedAgentStatus agentInfo)
        {
            var extensionsPath = OtterConfig.Extensions.ExtensionsPath;

            if (string.IsNullOrWhiteSpace(extensionsPath) || !Directory.Exists(extensionsPath))
            {
                return new ExtensionUpdateInfo();
            }

            // Keyed by file name, so two loaded extensions with the same name would make
            // ToDictionary throw, and the outer catch would report Error.
            var localExtensionFiles = ExtensionsManager.GetExtensions()
                .Where(f => f.LoadResult.Loaded && PathEx.IsPathRooted(f.Path))
                .Select(f => f.Path)
                .ToDictionary(PathEx.GetFileName, FileEx.GetInfo, StringComparer.OrdinalIgnoreCase);

            var remoteExtensionFiles = agentInfo.Extensions.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

            bool differs(KeyValuePair<string, SlimFileInfo> local, AgentExtensionInfo remote)
            {
                // A null remote means the agent has no file with that name.
                return remote == null || remote.Size != local.Value.Size || remote.ModifiedTime != local.Value.LastWriteTimeUtc;
            }

            return new ExtensionUpdateInfo(
                update: localExtensionFiles.Select(l => (Local: l, Remote: remoteExtensionFiles.GetValueOrDefault(l.Key))).Where(a => differs(a.Local, a.Remote)).Select(a => a.Local.Value.FullName),
                delete: remoteExtensionFiles.Where(r => !localExtensionFiles.ContainsKey(r.Key)).Select(r => r.Key)
            );
        }

        private static IEnumerable<string> GetAgentAssemblyPaths()
        {
            return AgentAssemblyNames.Select(n => Path.Combine(Path.GetDirectoryName(typeof(ServerCheckerRunner).Assembly.Location), n));
        }

        /// <summary>
        /// Tags log entries with the server id only. The role, environment and job ids are null,
        /// and no header notification is shown.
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
        /// Update holds full local paths and Delete holds bare file names on the agent. The empty
        /// form has Any false.
        /// </summary>
        private sealed class ExtensionUpdateInfo
        {
            public ExtensionUpdateInfo()
            {
                this.Delete = this.Update = new string[0];
            }
            public ExtensionUpdateInfo(IEnumerable<string> update, IEnumerable<string> delete)
            {
                // Both lists are materialised once, so the lazy queries from GetExtensionsToUpdate
                // are not re-run on each read.
                this.Update = update.ToList();
                this.Delete = delete.ToList();
            }
            public IReadOnlyList<string> Update { get; }
            public IReadOnlyList<string> Delete { get; }
            public bool Any => this.Update.Count > 0 || this.Delete.Count > 0;
        }
    }
}
