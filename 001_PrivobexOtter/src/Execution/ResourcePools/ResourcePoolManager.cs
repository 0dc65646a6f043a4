/*
 * Process-wide singleton that keeps one pool per role name, compared case-insensitively, where a
 * null or empty role is the global pool. Acquiring creates a pool on first use. Releasing drops a
 * pool once it reports no holdings and no waiters. The dictionary is locked around every lookup
 * and change, and pool methods run inside that lock.
 */
using Privobex.Diagnostics;
using Privobex.Extensibility.Operations;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.Execution.ResourcePools;

public sealed class ResourcePoolManager
{
    /// <summary>
    /// Lazy builds the single instance once, even under concurrent first access.
    /// </summary>
    private static readonly Lazy<ResourcePoolManager> instance = new(() => new ResourcePoolManager());

    private SortedList<string, ResourcePoolInfo> Acquisitions = new(StringComparer.OrdinalIgnoreCase);

    private ResourcePoolManager()
    {
    }

    public static ResourcePoolManager Instance => instance.Value;

    public Task<ServerInfo> AcquireServerAsync(string roleName, IOperationExecutionContext context)
    {
        roleName ??= string.Empty;

        // Returns the task without awaiting it. It may already be complete, or it stays pending
        // until a release frees a server.
        lock (this.Acquisitions)
        {
            var acquisition = this.Acquisitions.GetValueOrDefault(roleName);
            if (acquisition == null)
            {
                acquisition = new ResourcePoolInfo(roleName);
                this.Acquisitions.Add(roleName, acquisition);
            }

            return acquisition.AcquireAsync(context);
        }
    }

    /// <summary>
    /// Frees the named server from the role's pool no matter which execution holds it; context is
    /// only checked for null. Throws ServerReleaseException when the server is unknown or the role
    /// has no pool.
    /// </summary>
    public void ReleaseServer(string serverName, string roleName, IOperationExecutionContext context)
    {
        roleName ??= string.Empty;

        if (string.IsNullOrEmpty(serverName))
            throw new ArgumentNullException(nameof(serverName));
        if (context == null)
            throw new ArgumentNullException(nameof(context));

        // The database lookup runs before taking the lock.
        var server = Context.Default.Servers_GetServerSlim(null, serverName);
        if (server == null)
            throw new ServerReleaseException(serverName, "Server was not found in Otter.");

        var serverInfo = new ServerInfo(server);
        lock (this.Acquisitions)
        {
            if (this.Acquisitions.TryGetValue(roleName, out var resourcePool))
            {
                if (!resourcePool.Release(serverInfo))
                    this.Acquisitions.Remove(roleName);
            }
            else
            {
                throw new ServerReleaseException(serverName, "There are no acquisitions for the specified role " + AH.CoalesceString(roleName, "(global)"));
            }
        }
    }

    /// <summary>
    /// Releases this execution from every pool, then removes the empty pools after the loop, since
    /// removing entries during enumeration throws.
    /// </summary>
    public void ReleaseAllForExecution(int executionId)
    {
        lock (this.Acquisitions)
        {
            var removedRoleNames = new List<string>();
            foreach (var resourcePool in this.Acquisitions.Values)
            {
                if (!resourcePool.Release(executionId))
                    removedRoleNames.Add(resourcePool.RoleName);
            }

            foreach (var roleName in removedRoleNames)
            {
                this.Acquisitions.Remove(roleName);
            }
        }
    }

    /// <summary>
    /// Returns a copy of the held servers in Id order, or an empty list when the role has no pool.
    /// </summary>
    public IReadOnlyList<ServerInfo> GetAcquisitionsForRole(string roleName)
    {
        lock (this.Acquisitions)
        {
            var acquisition = this.Acquisitions.GetValueOrDefault(roleName ?? string.Empty);
            if (acquisition == null)
                return Array.Empty<ServerInfo>();

            return acquisition.Acquired.Keys.ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Writes one debug block per role: its held servers with the holding execution, then its
    /// waiting executions.
    /// </summary>
    public void LogAcquisitions(ILogSink log)
    {
        log.LogDebug("Total acquisitions: " + this.Acquisitions.Count);
        foreach (var acq in this.Acquisitions)
        {
            log.LogDebug("Role: " + AH.CoalesceString(acq.Key, "(global)"));
            log.LogDebug("\tAcquired servers:");
            foreach (var server in acq.Value.Acquired)
            {
                log.LogDebug($"\t - Server: {server.Key.Name}; ID={server.Key.Id}; ExecId: {server.Value}");
            }
            log.LogDebug("\tQueued count: " + acq.Value.Queued.Count);
            foreach (var exec in acq.Value.Queued)
            {
                log.LogDebug("\t - " + exec.ToString());
            }
        }
    }
}
