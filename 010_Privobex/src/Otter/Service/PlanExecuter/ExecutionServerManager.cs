/*
 * Caches the agents, server names, server ids, role dependencies and environment ids that plan
 * execution looks up by server, for the life of one instance. Each is loaded from the database the
 * first time it is asked for. Name and id lookups lock only around cache reads and writes, so two
 * callers can query the database at the same time; for agents, the second one to finish throws its
 * copy away. Agents are created by name, and every agent but the local one is returned only after
 * the server checker has scanned its server. Dispose releases every cached agent once, after which
 * GetAgentAsync by name throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Servers;
using Privobex.Otter.Service.TaskRunners;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal class ExecutionServerManager : IDisposable
    {
        /// <summary>
        /// Keyed by server name ignoring case; holds at most one agent per name, owned by this
        /// manager and disposed with it.
        /// </summary>
        private readonly Dictionary<string, OtterAgent> agents = new Dictionary<string, OtterAgent>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Id-to-name cache; only non-empty names are stored, so an unknown id goes to the database
        /// on every call.
        /// </summary>
        private readonly SortedList<int, string> serverNames = new SortedList<int, string>();
        private readonly Dictionary<string, int> serverIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The whole dependency table is loaded once, on first use, and grouped by the dependent
        /// role's id; role changes made after that are not seen by this instance.
        /// </summary>
        private readonly Lazy<ILookup<int, ServerRoleDependencies_Extended>> serverRoleDependencies = new Lazy<ILookup<int, ServerRoleDependencies_Extended>>(GetServerRoleDependencies);
        /// <summary>
        /// GetOrAdd may run the query twice under concurrency, but only one array is kept per
        /// server id.
        /// </summary>
        private readonly ConcurrentDictionary<int, int[]> environmentsPerServer = new ConcurrentDictionary<int, int[]>();
        private bool disposed;

        public async Task<OtterAgent> GetAgentAsync(string serverName, bool simulated, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(serverName))
                throw new ArgumentNullException(nameof(serverName));
            if (disposed)
                throw new ObjectDisposedException(nameof(ExecutionServerManager));
            OtterAgent agent = this.GetAgent(serverName, simulated);
            // The local agent skips the wait; any other agent is held back until
            // ServerCheckerRunner reports its server scanned, and the wait can be cancelled
            // through the token.
            if (agent != null && !(agent is Privobex.Otter.Extensions.Agents.Local.LocalAgent))
                await ServerCheckerRunner.WaitForServerToBeScannedAsync(agent.ServerId, cancellationToken).ConfigureAwait(false);
            return agent;
        }

        public Task<OtterAgent> GetAgentAsync(int serverId, bool simulated, CancellationToken cancellationToken)
        {
            // An unknown id resolves to a null agent without reaching the name-based overload, so
            // it raises no argument exception.
            string serverName = (string)this.GetServerName(serverId);
            return string.IsNullOrEmpty(serverName) ? Task.FromResult((OtterAgent)null) : this.GetAgentAsync(serverName, simulated, cancellationToken);
        }

        public string GetServerName(int serverId)
        {
            string cachedName;
            lock (this.serverNames)
            {
                if (this.serverNames.TryGetValue(serverId, out cachedName))
                    return cachedName;
            }
            // The database read happens outside the lock, so concurrent misses may both query; the
            // later write just stores the same name again.
            string name = this.GetServerNameFromId(serverId);
            if (!string.IsNullOrEmpty(name))
            {
                lock (this.serverNames)
                    this.serverNames[serverId] = name;
            }
            return name;
        }

        public virtual int? GetServerRoleId(string serverRoleName)
        {
            return Context.Default.ServerRoles_GetServerRolesSlim().Where(sr => string.Equals(sr.ServerRole_Name, serverRoleName, StringComparison.OrdinalIgnoreCase)).Select(sr => new int?(sr.ServerRole_Id)).FirstOrDefault<int?>();
        }

        public virtual bool ServerInRole(int serverId, string serverRoleName)
        {
            IList<ServerRoleServers_Extended> serversRoles = Servers_GetServer(new int?(serverId), null).ServerRoleServers_Extended;
            // True when the server holds the role directly, or when a role it holds depends on it;
            // the dependency rows of its roles are expanded by following DependsOn_ServerRole_Id
            // back through the lookup. Example: a server in role Web, where Web depends on Base,
            // returns true for Base. Names compare ignoring case.
            return serversRoles.Any(r => string.Equals(r.ServerRole_Name, serverRoleName, StringComparison.OrdinalIgnoreCase)) || serversRoles.SelectMany(r => this.serverRoleDependencies.Value[r.ServerRole_Id]).GetAllDependenciesInclusive(d => this.serverRoleDependencies.Value[d.DependsOn_ServerRole_Id], (IEqualityComparer<ServerRoleDependencies_Extended>)new ServerRoleDependencyComparer()).Any(r => string.Equals(r.DependsOn_ServerRole_Name, serverRoleName, StringComparison.OrdinalIgnoreCase));
        }

        public virtual int[] GetServerEnvironmentIds(int serverId)
        {
            // Environment ids are fetched once per server id and reused while the manager lives.
            return this.environmentsPerServer.GetOrAdd(serverId, (Func<int, int[]>)(s => Context.Default.Environments_GetEnvironmentsForContext(new int?(serverId), new int?()).Select(e => e.Environment_Id).ToArray<int>()));
        }

        public int? GetServerId(string serverName)
        {
            int? serverId;
            lock (this.serverIds)
            {
                int cachedId;
                if (this.serverIds.TryGetValue(serverName, out cachedId))
                    return new int?(cachedId);
            }
            // Missing servers are not cached, so a server added later is found on the next call.
            serverId = this.GetServerIdFromName(serverName);
            if (serverId.HasValue)
            {
                lock (this.serverIds)
                    this.serverIds[serverName] = serverId.Value;
            }
            return serverId;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        private OtterAgent GetAgent(string serverName, bool simulated)
        {
            lock (this.agents)
            {
                OtterAgent cachedAgent;
                // The cache key is the name only, so the simulated flag matters only for the call
                // that creates the agent.
                if (this.agents.TryGetValue(serverName, out cachedAgent))
                    return cachedAgent;
            }
            OtterAgent agentByName = this.GetAgentByName(serverName, simulated);
            if (agentByName != null)
            {
                lock (this.agents)
                {
                    OtterAgent existingAgent;
                    // Check again under the lock: another caller may have stored an agent for this
                    // name while this one was being created. Keeping the stored agent and
                    // disposing the new one leaves a single agent per name.
                    if (this.agents.TryGetValue(serverName, out existingAgent))
                    {
                        agentByName?.Dispose();
                        return existingAgent;
                    }
                    this.agents.Add(serverName, agentByName);
                }
            }
            return agentByName;
        }

        /// <summary>
        /// These virtual hooks let a subclass replace the agent factory and the database lookups.
        /// </summary>
        protected virtual OtterAgent GetAgentByName(string serverName, bool simulated)
        {
            return OtterAgent.Create(serverName, simulated);
        }

        protected virtual int? GetServerIdFromName(string serverName)
        {
            Servers_Slim serversSlim = Servers_GetServerSlim(new int?(), serverName);
            return (serversSlim != null) ? new int?(serversSlim.Server_Id) : new int?();
        }

        protected virtual string GetServerNameFromId(int serverId)
        {
            return Servers_GetServerSlim(new int?(serverId), null)?.Server_Name;
        }

        private void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            // Locking on the agents map makes disposal run once and keeps it from overlapping with
            // additions to the cache.
            lock (this.agents)
            {
                if (this.disposed)
                    return;
                foreach (OtterAgent agent in (IEnumerable<OtterAgent>)this.agents.Values)
                {
                    // A failure to dispose one agent is swallowed so the remaining agents are
                    // still released.
                    try
                    {
                        agent.Dispose();
                    }
                    catch
                    {
                    }
                }
                this.disposed = true;
            }
        }

        private static ILookup<int, ServerRoleDependencies_Extended> GetServerRoleDependencies()
        {
            return Context.Default.ServerRoles_GetServerRoleDependencies(new int?()).ToLookup(d => d.ServerRole_Id);
        }

        private static ILookup<int, int> GetServerRolesForServer()
        {
            return Context.Default.ServerRoles_GetAllServerRoleServers().ToLookup(r => r.Server_Id, r => r.ServerRole_Id);
        }
    }
}
