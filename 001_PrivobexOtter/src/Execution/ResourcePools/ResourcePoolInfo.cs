/*
 * Tracks, for one role name, which server each execution holds and which executions are waiting
 * for a server. AcquireAsync either returns a server right away or queues the execution. The
 * release methods remove holdings and then give free servers to waiters in queue order. All state
 * changes happen under syncLock. The role's server list is read from the database on each acquire
 * and notify, so changes to role membership take effect on the next call.
 */
using Privobex.Extensibility.Operations;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Execution.ResourcePools;

internal sealed class ResourcePoolInfo
{
    private readonly object syncLock = new();

    public ResourcePoolInfo(string roleName)
    {
        this.RoleName = roleName;
    }

    public string RoleName { get; }
    /// <summary>
    /// Maps each server to the execution holding it, ordered by server Id through
    /// ServerInfo.CompareTo.
    /// </summary>
    public SortedList<ServerInfo, int> Acquired { get; } = new();
    public List<QueuedExecutionInfo> Queued { get; } = new();

    public Task<ServerInfo> AcquireAsync(IOperationExecutionContext context)
    {
        // Read outside the lock. An empty role throws before anything is queued.
        var roleServers = GetServers(this.RoleName);
        if (roleServers.Count == 0)
            throw new InvalidOperationException("The specified server pool has no servers.");

        lock (this.syncLock)
        {
            // Example: with servers A and B and A held by execution 7, execution 8 claims B, and
            // execution 7 asking again gets A back.
            foreach (var server in roleServers)
            {
                if (!this.Acquired.TryGetValue(server, out var acquiredExecId))
                {
                    this.Acquired[server] = context.ExecutionId;
                    return Task.FromResult(server);
                }
                else if (acquiredExecId == context.ExecutionId)
                {
                    return Task.FromResult(server);
                }
            }

            // An execution that is already waiting gets its existing pending task rather than a
            // second queue entry.
            foreach (var execId in this.Queued)
            {
                if (execId.ExecutionId == context.ExecutionId)
                {
                    return execId.Task;
                }
            }

            var newExec = new QueuedExecutionInfo(context.ExecutionId, context.CancellationToken);
            this.Queued.Add(newExec);
            return newExec.Task;
        }
    }

    /// <summary>
    /// Matches are collected first because a collection can't be changed while it is being
    /// enumerated. Returns false once the pool has no holdings and no waiters, which tells the
    /// manager to drop it.
    /// </summary>
    public bool Release(int executionId)
    {
        lock (this.syncLock)
        {
            var removeServers = new List<ServerInfo>();
            foreach (var kvp in this.Acquired)
            {
                if (kvp.Value == executionId)
                    removeServers.Add(kvp.Key);
            }

            foreach (var server in removeServers)
            {
                this.Acquired.Remove(server);
            }

            var removeExecs = new List<QueuedExecutionInfo>();
            foreach (var exec in this.Queued)
            {
                if (exec.ExecutionId == executionId)
                    removeExecs.Add(exec);
            }

            foreach (var exec in removeExecs)
            {
                this.Queued.Remove(exec);
            }

            if (this.Queued.Count > 0)
                this.NotifyWaiting();

            return (this.Acquired.Count > 0 || this.Queued.Count > 0);
        }
    }
    /// <summary>
    /// Removes the server whatever execution holds it; an unknown server is ignored.
    /// </summary>
    public bool Release(ServerInfo server)
    {
        lock (this.syncLock)
        {
            if (this.Acquired.TryGetValue(server, out _))
                this.Acquired.Remove(server);

            if (this.Queued.Count > 0)
                this.NotifyWaiting();

            return (this.Acquired.Count > 0 || this.Queued.Count > 0);
        }
    }

    /// <summary>
    /// The caller must hold syncLock. Example: queue [9, 10] with one free server B gives B to 9
    /// and leaves 10 waiting. When the role has no servers, every waiter fails and the queue is
    /// emptied.
    /// </summary>
    private void NotifyWaiting()
    {
        var roleServers = GetServers(this.RoleName);
        if (roleServers.Count == 0)
        {
            foreach (var exec in this.Queued)
            {
                exec.SetException(new InvalidOperationException("The specified server pool has no servers."));
            }

            this.Queued.Clear();
            return;
        }

        var removeExecs = new List<QueuedExecutionInfo>();
        foreach (var exec in this.Queued)
        {
            foreach (var server in roleServers)
            {
                if (!this.Acquired.ContainsKey(server))
                {
                    this.Acquired[server] = exec.ExecutionId;
                    removeExecs.Add(exec);
                    exec.SetComplete(server);
                    break;
                }
            }
        }
        foreach (var exec in removeExecs)
        {
            this.Queued.Remove(exec);
        }
    }

    /// <summary>
    /// An empty role name means the global pool of all servers.
    /// </summary>
    private static IList<ServerInfo> GetServers(string roleName)
    {
        if (string.IsNullOrEmpty(roleName))
        {
            return Context.Default.Servers_GetServersSlim(false)
                .Select(s => new ServerInfo(s))
                .ToList();
        }
        else
        {
            return Context.Default.Servers_GetServersByRoleName(roleName)
                .Select(s => new ServerInfo(s))
                .ToList();
        }
    }
}
