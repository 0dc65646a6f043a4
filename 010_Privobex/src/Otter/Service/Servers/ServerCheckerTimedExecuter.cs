/*
 * Once per run, loads every server record, rebuilds each server's agent from its stored
 * configuration and starts a background check keyed by server id, chosen by the agent's runtime
 * type. Hosted agents go through a loop: compare assembly versions and extension files, then push
 * updates through the meta agent. SSH agents only get a connection test. PowerShell agents run
 * their own check-and-update using file paths resolved here. Any other configuration is marked
 * Ready at once. Each check writes Ready on success and Error on any exception; hosted agents are
 * marked Updating while files are pushed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.Credentials;
using System.IO;
using Privobex.Otter.Extensibility.Credentials;
using System.Reflection;
using Privobex.Agents;
using Privobex.Serialization;
using Privobex.Otter.Extensions.Agents;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Ssh;
using Privobex.Diagnostics;
using Privobex.Otter.Diagnostics;

namespace Privobex.Otter.Service.Servers
{
    internal sealed class ServerCheckerTimedExecuter : Privobex.TimedExecuter
    {
        /// <summary>
        /// Files that make up a hosted Otter agent, resolved next to this assembly by
        /// GetAgentAssemblyPaths. IsUpdateNeeded compares how many there are and their versions
        /// with the assemblies the agent reports.
        /// </summary>
        private static readonly string[] AgentAssemblyNames = new string[] { "Otter.Agent.exe", "OtterCore.dll", "OtterCoreEx.dll", "PrivobexLib.dll", "Privobex.Agents.dll", "Otter.Web.Controls.dll", "Privobex.Agents.Client.dll", "Privobex.ExecutionEngine.dll", "Newtonsoft.Json.dll" };
        private static readonly string[] MetaAgentAssemblyNames = new string[] { "PrivobexAgentService.exe", "Privobex.Agents.dll" };
        /// <summary>
        /// Files handed to PowerShell agent checks. Unlike the hosted list, it has no agent
        /// executable and adds the PowerShell agents library.
        /// </summary>
        private static readonly string[] PowerShellAgentAssemblyNames = new string[] { "OtterCore.dll", "OtterCoreEx.dll", "PrivobexLib.dll", "Privobex.Agents.dll", "Privobex.Agents.PowerShell.dll", "Otter.Web.Controls.dll", "Privobex.Agents.Client.dll", "Privobex.ExecutionEngine.dll", "Newtonsoft.Json.dll" };

        /// <summary>
        /// Extension changes for one agent: full paths of files to push, and extension names to
        /// remove. Any is true when either list is non-empty, which keeps the hosted update loop
        /// running.
        /// </summary>
        private sealed class ExtensionUpdateInfo
        {
            public ExtensionUpdateInfo()
            {
                // Both lists share one empty array, so Any is false. Used when no extensions
                // folder is configured or the folder does not exist.
                this.Delete = this.Update = new string[0];
            }

            public ExtensionUpdateInfo(IEnumerable<string> update, IEnumerable<string> delete)
            {
                // ToList runs the deferred LINQ queries from GetExtensionsToUpdate once. Otherwise
                // every read of Update or Delete would enumerate the directory and redo the
                // comparison.
                this.Update = update.ToList();
                this.Delete = delete.ToList();
            }

            public IReadOnlyList<string> Update { get; }
            public IReadOnlyList<string> Delete { get; }

            public bool Any => this.Update.Count + this.Delete.Count > 0;
        }

        /// <summary>
        /// Log context that tags messages with the server id only; role, environment and job are
        /// null, and header notification is off.
        /// </summary>
        private sealed class ServerContext : IOtterLogContext
        {
            public ServerContext(int serverId)
            {
                this.ServerId = serverId;
            }

            public int? ServerId { get; }
            int? IOtterContext.ServerRoleId => null;
            int? IOtterContext.EnvironmentId => null;
            int? IOtterContext.JobId => null;
            bool IOtterLogContext.ShowHeaderNotification => false;
        }

        public override bool AllowTrigger => true;
        public override string LogCategory => "ServerChecker";
        protected override int Throttle => 3600;

        protected async override Task ExecuteAsync(CancellationToken cancellationToken, object args)
        {
            var servers = await new DB.Context(false).Servers_GetServersAsync();

            this.LogDebug("Checking servers...");
            foreach (var server in servers)
            {
                // Each server's agent is rebuilt from its persisted XML and then tested against
                // three agent types in a fixed order.
                var agent = Persistence.DeserializeFromPersistedObjectXml(server.Agent_Configuration);

                var hostedAgent = agent as IHostedAgent;
                if (hostedAgent != null)
                {
                    // The endpoint is read here and captured by the lambda, so the background
                    // check works with this value.
                    var endpoint = hostedAgent.GetEndpoint();
                    this.StartBackgroundTask(
                        server.Server_Id,
                        c => this.CheckAgentAsync(c, server, endpoint),
                        string.Format("Scanning {0}...", server.Server_Name),
                        new ServerContext(server.Server_Id)
                    );
                }
                else
                {
                    var sshAgent = agent as SshAgent;
                    if (sshAgent != null)
                    {
                        this.StartBackgroundTask(
                            server.Server_Id,
                            c => this.CheckSshAgentAsync(c, server, sshAgent),
                            string.Format("Scanning {0}...", server.Server_Name),
                            new ServerContext(server.Server_Id)
                        );
                    }
                    else
                    {
                        var powerShellAgent = agent as PowerShellAgent;
                        if (powerShellAgent != null)
                        {
                            this.StartBackgroundTask(
                            server.Server_Id,
                            c => this.CheckPowerShellAgentAsync(c, server, powerShellAgent),
                            string.Format("Scanning {0}...", server.Server_Name),
                            new ServerContext(server.Server_Id)
                        );

                        }
                        else
                        {
                            // No check applies to this agent type, so the server is marked Ready
                            // inline, inside the loop, and not in a background task.
                            await new DB.Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Ready);
                        }
                    }
                }

            }
        }
        private async Task CheckSshAgentAsync(BackgroundTaskContext<int> context, Servers_Extended server, SshAgent agent)
        {
            // Text used only in log messages, such as "host:22".
            string hostName = agent.HostName + ":" + agent.Port;

            context.LogDebug(string.Format("Beginning status check for SSH server on {0}...", server.Server_Name));
            
            try
            {
                context.LogDebug(string.Format("Attempting to connect to SSH server at {0}...", hostName));

                var credentials = agent.GetCredentials();
                var privateKeyCredentials = credentials as PrivateKeyCredentials;
                var usernamePasswordCredentials = credentials as UsernamePasswordCredentials;
                // Other credential kinds end the check with only a warning. No status is written,
                // so the server keeps whatever status it had before.
                if (privateKeyCredentials == null && usernamePasswordCredentials == null)
                {
                    context.LogWarning(string.Format("Credentials for connection for SSH server on {0} where not Private Key or Username/Password credentials.", server.Server_Name));
                    return;
                }

                Ssh.SshCredentials sshCredentials;

                // Private-key credentials become SSH key credentials carrying their passphrase;
                // otherwise the username and password are used.
                if (privateKeyCredentials != null)
                {
                    sshCredentials = new Privobex.Ssh.SshPrivateKeyCredentials(privateKeyCredentials.UserName, privateKeyCredentials.PrivateKey, privateKeyCredentials.Passphrase);
                }
                else
                {
                    sshCredentials = new Privobex.Ssh.SshPasswordCredentials(usernamePasswordCredentials.UserName, usernamePasswordCredentials.Password);
                }

                // The session is opened and disposed straight away. A successful connect is the
                // whole check.
                using (var connection = await SshSession.ConnectAsync(new Privobex.Ssh.SshHostAddress(agent.HostName, agent.Port), sshCredentials))
                {
                    context.LogDebug(string.Format("Connected to {0}. SSH server is OK.", hostName));
                }

                // Reached only after connecting succeeds. A failure in credential lookup or in
                // connecting goes to the catch, which marks the server Error.
                await new DB.Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Ready);
            }
            catch (Exception ex)
            {
                context.LogWithDetails(MessageLevel.Error, "Unhandled exception trying to connect to SSH server.", ex.ToString());
                await new DB.Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Error);
            }
        }

        /// <summary>
        /// Repeats connect, compare and update until the agent reports matching assembly versions
        /// and no extension differences. An exception leaves the loop and marks Error. After every
        /// update the agent is scanned again, so success is confirmed by a fresh status and not
        /// assumed.
        /// </summary>
        private async Task CheckAgentAsync(BackgroundTaskContext<int> context, Servers_Extended server, AgentEndpoint endpoint)
        {
            context.LogDebug(string.Format("Beginning status check for agent on {0}...", server.Server_Name));

            try
            {
                while (true)
                {
                    bool updateNeeded;
                    ExtensionUpdateInfo extensionChanges;

                    try
                    {
                        // The using block disposes the status client before any meta-agent
                        // connection is opened further down.
                        using (var client = new PrivobexAgentClient(AgentType.Otter, endpoint))
                        {
                            context.LogDebug(string.Format("Attempting to connect to agent at {0}...", endpoint));
                            await client.ConnectAsync();
                            context.LogDebug(string.Format("Connected to {0} (v{1}); checking status...", endpoint, client.MetaServerVersion));
                            try
                            {
                                // If the agent answers that an upgrade is required, this is
                                // rethrown as AgentUnavailableException. That way it takes the
                                // same reinstall path below as an agent that cannot be reached.
                                var status = await client.GetAgentStatusAsync();
                                context.LogWithDetails(MessageLevel.Debug, "Status received.", string.Join<AssemblyName>(Environment.NewLine, status.Assemblies));
                                updateNeeded = IsUpdateNeeded(status);
                                extensionChanges = GetExtensionsToUpdate(status);
                            }
                            catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.UpgradeRequired)
                            {
                                // allow this to propogate below
                                throw new AgentUnavailableException(AgentType.Otter);
                            }
                        }
                    }
                    catch (AgentUnavailableException)
                    {
                        // The agent can't report its state, so a full reinstall is assumed: the
                        // update is forced, every local .otterx file is pushed and nothing is
                        // deleted.
                        updateNeeded = true;
                        if (!string.IsNullOrWhiteSpace(OtterConfig.Extensions.ExtensionsPath) && Directory.Exists(OtterConfig.Extensions.ExtensionsPath))
                        {
                            // The EndsWith filter keeps only names that end exactly in .otterx,
                            // ignoring case, whatever else the search pattern matched.
                            var extensionFiles = Directory.EnumerateFiles(OtterConfig.Extensions.ExtensionsPath, "*.otterx")
                                .Where(f => f.EndsWith(".otterx", StringComparison.OrdinalIgnoreCase));
                            extensionChanges = new ExtensionUpdateInfo(extensionFiles, Enumerable.Empty<string>());
                        }
                        else
                        {
                            extensionChanges = new ExtensionUpdateInfo();
                        }
                    }

                    // This is the only normal way out of the loop. Ready is written after the
                    // loop, never inside it.
                    if (!updateNeeded && !extensionChanges.Any)
                        break;

                    // The server shows as Updating while files are pushed. The status changes
                    // again only once the loop ends or an exception is caught.
                    await new DB.Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Updating);
                    context.Description = string.Format("Updating {0}...", server.Server_Name);

                    this.LogDebug("Update needed; connecting to meta agent...");
                    using (var client = new MetaAgentClient(endpoint))
                    {
                        await client.ConnectAsync();
                        context.LogDebug(string.Format("Connected to meta agent (v{0}); updating Otter agent...", client.MetaServerVersion));
                        // Whenever the loop gets here, the full Otter agent file set is sent, even
                        // if only extensions differ. Extension paths and names are sent along with
                        // it.
                        await client.UpdateAgentAsync(AgentType.Otter, GetAgentAssemblyPaths(), extensionChanges.Update, extensionChanges.Delete);
                        context.LogDebug("Otter agent updated; rescanning...");
                    }
                }

                this.LogDebug("Agent is up to date.");
                await new DB.Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Ready);
            }
            catch (Exception ex)
            {
                context.LogWithDetails(MessageLevel.Error, "Unhandled exception while attempting agent update check.", ex.ToString());
                await new DB.Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Error);
            }
        }

        private async Task CheckPowerShellAgentAsync(BackgroundTaskContext<int> context, Servers_Extended server, PowerShellAgent agent)
        {
            // The agent rebuilt from configuration is disposed after the check, whether it
            // succeeds or fails.
            using (agent)
            {
                try
                {
                    // Paths are built the same way as in GetAgentAssemblyPaths, from the directory
                    // of the assembly that holds this class, but from the PowerShell list.
                    await agent.CheckAndUpdateAgent(PowerShellAgentAssemblyNames
                        .Select(n => Path.Combine(Path.GetDirectoryName(typeof(ServerCheckerTimedExecuter).Assembly.Location), n))
                    ).ConfigureAwait(false);

                    await new DB.Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Ready).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    context.LogWithDetails(MessageLevel.Error, "Unhandled exception while attempting agent update check.", ex.ToString());
                    await new DB.Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatusCode.Error).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns true when there is no status, when the number of assemblies differs, or when any
        /// local assembly has no remote match by simple name. Otherwise it returns true only if
        /// some matched pair has a different Version. Example: 9 local and 9 remote, one renamed;
        /// the join gives 8 pairs, so an update is needed.
        /// </summary>
        private static bool IsUpdateNeeded(HostedAgentStatus agentInfo)
        {
            if (agentInfo == null)
                return true;
            
            // AssemblyName.GetAssemblyName reads metadata from each file without loading it. A
            // missing or non-assembly file throws, which CheckAgentAsync's outer catch turns into
            // Error status.
            var localAssemblies = GetAgentAssemblyPaths().Select(AssemblyName.GetAssemblyName).ToList();

            if (localAssemblies.Count != agentInfo.Assemblies.Count)
                return true;

            // make sure we're only checking the version, not the processor architecture etc. 
            var pairs = localAssemblies.Join(agentInfo.Assemblies, l => l.Name, a => a.Name, (l, a) => new { Local = l, Remote = a }).ToList();
            if (pairs.Count != localAssemblies.Count)
                return true;

            return !pairs.All(a => a.Local.Version == a.Remote.Version);
        }

        /// <summary>
        /// Compares local .otterx files with the agent's reported extensions by file name, ignoring
        /// case. Example: local a and b, remote b with the same size and time plus c; the result
        /// updates a and deletes c.
        /// </summary>
        private static ExtensionUpdateInfo GetExtensionsToUpdate(HostedAgentStatus agentInfo)
        {
            var extensionsPath = OtterConfig.Extensions.ExtensionsPath;
            if (string.IsNullOrWhiteSpace(extensionsPath) || !Directory.Exists(extensionsPath))
                return new ExtensionUpdateInfo();

            // Keyed by file name only, so the dictionary lines up with the names the agent reports
            // rather than with full paths.
            var localExtensionFiles = Directory.EnumerateFiles(extensionsPath, "*.otterx")
                .Where(f => f.EndsWith(".otterx", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(Privobex.IO.PathEx.GetFileName, Privobex.IO.FileEx.GetInfo, StringComparer.OrdinalIgnoreCase);

            // ToDictionary throws if the agent reports two names that differ only by case. That
            // exception surfaces as Error status through the caller's catch.
            var remoteExtensionFiles = agentInfo.Extensions.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

            var toUpdate = localExtensionFiles
                .Select(l => new { l, r = remoteExtensionFiles.GetValueOrDefault(l.Key) })
                .Where(a => a.r == null || a.r.Size != a.l.Value.Size || a.r.ModifiedTime != a.l.Value.LastWriteTimeUtc)
                .Select(a => a.l.Value.FullName);

            // Deletions use the remote name, while updates carry full local paths.
            var toDelete = remoteExtensionFiles
                .Where(r => !localExtensionFiles.ContainsKey(r.Key))
                .Select(r => r.Key);

            return new ExtensionUpdateInfo(toUpdate, toDelete);
        }

        /// <summary>
        /// The sequence is lazy and built again on each call. Paths are relative to the directory
        /// of the assembly containing this class.
        /// </summary>
        private static IEnumerable<string> GetAgentAssemblyPaths()
        {
            return AgentAssemblyNames.Select(n => Path.Combine(Path.GetDirectoryName(typeof(ServerCheckerTimedExecuter).Assembly.Location), n));
        }
    }
}
