/*
 * Caches the lookups a plan execution keeps repeating (server agents, server names and ids,
 * environment ids and role dependencies), so asking again for the same server avoids a new
 * database query or a new agent. Agents are created on demand and kept until Dispose, which
 * disposes each cached agent and makes later agent requests throw. Each cache has its own lock or
 * is a concurrent collection, so parallel execution threads can share one manager.
 */
using System.Collections.Concurrent;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Servers;
using Privobex.Otter.Service.TaskRunners;

namespace Privobex.Otter.Service.PlanExecuter;

internal sealed class ExecutionServerManager : IDisposable
{
    /// <summary>
    /// Keyed by server name ignoring case, so "Web01" and "web01" share one agent.
    /// </summary>
    private readonly Dictionary<string, OtterAgent> agents = new(StringComparer.OrdinalIgnoreCase);
    private readonly SortedList<int, string> serverNames = new();
    private readonly Dictionary<string, int> serverIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Loaded from the database on first use, then kept unchanged for the life of this manager.
    /// </summary>
    private readonly Lazy<ILookup<int, ServerRoleDependencies_Extended>> serverRoleDependencies = new(GetServerRoleDependencies);
    private readonly ConcurrentDictionary<int, int[]> environmentsPerServer = new();
    private bool disposed;

    public async Task<OtterAgent?> GetAgentAsync(string serverName, bool simulated, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(serverName))
            throw new ArgumentNullException(nameof(serverName));
        if (this.disposed)
            throw new ObjectDisposedException(nameof(ExecutionServerManager));

        var agent = this.GetOrAddAgent(serverName, simulated);

        // A remote agent is handed out only after the server checker has scanned its server; a
        // local agent or a null result returns at once.
        if (agent is not null and not LocalAgent)
        {
            await ServerCheckerRunner.WaitForServerToBeScannedAsync(agent.ServerId, cancellationToken).ConfigureAwait(false);
        }

        return agent;
    }

    public Task<OtterAgent?> GetAgentAsync(int serverId, bool simulated, CancellationToken cancellationToken)
    {
        var serverName = this.GetServerName(serverId);
        // An id with no known server name yields a null agent instead of an exception.
        return string.IsNullOrEmpty(serverName) ? Task.FromResult<OtterAgent?>(null) : this.GetAgentAsync(serverName, simulated, cancellationToken);
    }

    public string? GetServerName(int serverId)
    {
        string? serverName;

        lock (this.serverNames)
        {
            if (this.serverNames.TryGetValue(serverId, out serverName))
                return serverName;
        }

        serverName = this.GetServerNameFromId(serverId);
        // Only non-empty names are cached, so an id with no server goes back to the database on
        // every call.
        if (!string.IsNullOrEmpty(serverName))
        {
            lock (this.serverNames)
                this.serverNames[serverId] = serverName;
        }

        return serverName;
    }

    public int? GetServerRoleId(string serverRoleName)
    {
        // Returns the id of the first role whose name matches ignoring case, or null when none
        // matches.
        return DB.Context.Default.ServerRoles_GetServerRolesSlim()
            .Where(sr => string.Equals(sr.ServerRole_Name, serverRoleName, StringComparison.OrdinalIgnoreCase))
            .Select(sr => (int?)sr.ServerRole_Id)
            .FirstOrDefault();
    }

    public bool ServerInRole(int serverId, string serverRoleName)
    {
        var serverRoleServerList = DB.Servers_GetServer(serverId).ServerRoleServers_Extended;

        if (serverRoleServerList.Any(r => string.Equals(r.ServerRole_Name, serverRoleName, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Direct membership is checked first; otherwise role dependencies are followed
        // transitively. For example, if the server is in role A, A depends on B and B depends on
        // C, asking for C collects A's dependency on B, expands it into B's dependency on C, and
        // matches C by its DependsOn name.
        return serverRoleServerList.SelectMany(r => this.serverRoleDependencies.Value[r.ServerRole_Id])
            .GetAllDependenciesInclusive(d => this.serverRoleDependencies.Value[d.DependsOn_ServerRole_Id], new ServerRoleDependencyComparer())
            .Any(r => string.Equals(r.DependsOn_ServerRole_Name, serverRoleName, StringComparison.OrdinalIgnoreCase));
    }

    public int[] GetServerEnvironmentIds(int serverId)
    {
        // GetOrAdd keeps one array per server; under contention the query may run more than once,
        // but only one result is stored.
        return this.environmentsPerServer.GetOrAdd(
            serverId,
            s => DB.Context.Default.Environments_GetEnvironmentsForContext(s).Select(e => e.Environment_Id).ToArray()
        );
    }

    public int? GetServerId(string serverName)
    {
        int? serverId;

        lock (this.serverIds)
        {
            if (this.serverIds.TryGetValue(serverName, out var id))
                return id;
        }

        serverId = this.GetServerIdFromName(serverName);
        // Only ids that were found are cached; an unknown name is queried again next time.
        if (serverId != null)
        {
            lock (this.serverIds)
                this.serverIds[serverName] = serverId.Value;
        }

        return serverId;
    }

    public void Dispose() => this.Dispose(true);

    private OtterAgent? GetOrAddAgent(string serverName, bool simulated)
    {
        OtterAgent? agent;

        lock (this.agents)
        {
            if (this.agents.TryGetValue(serverName, out agent))
                return agent;
        }

        // The agent is created outside the lock so a slow creation does not block other servers.
        // The second check covers a thread that added the same name meanwhile: its agent is kept
        // and this new one is disposed.
        agent = this.GetAgentByName(serverName, simulated);
        if (agent != null)
        {
            lock (this.agents)
            {
                if (this.agents.TryGetValue(serverName, out var existingAgent))
                {
                    agent?.Dispose();
                    agent = existingAgent;
                }
                else
                {
                    this.agents.Add(serverName, agent);
                }
            }
        }

        return agent;
    }

    private OtterAgent? GetAgentByName(string serverName, bool simulated) => OtterAgent.Create(serverName, simulated);

    private int? GetServerIdFromName(string serverName)
    {
        string? serverNameOrNothing = serverName;

        var server = DB.Servers_GetServerSlim(null, serverNameOrNothing);
        return server?.Server_Id;
    }

    private string? GetServerNameFromId(int serverId) => DB.Servers_GetServerSlim(serverId)?.Server_Name;

    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (this.agents)
            {
                // A repeat call finds disposed already set and does nothing; an exception from one
                // agent is swallowed so the others are still disposed.
                if (!this.disposed)
                {
                    foreach (var agent in this.agents.Values)
                    {
                        try { agent.Dispose(); }
                        catch { }
                    }

                    this.disposed = true;
                }
            }
        }
    }

    private static ILookup<int, ServerRoleDependencies_Extended> GetServerRoleDependencies() => DB.Context.Default.ServerRoles_GetServerRoleDependencies(null).ToLookup(d => d.ServerRole_Id);

    private static ILookup<int, int> GetServerRolesForServer() => DB.Context.Default.ServerRoles_GetAllServerRoleServers().ToLookup(r => r.Server_Id, r => r.ServerRole_Id);
}
