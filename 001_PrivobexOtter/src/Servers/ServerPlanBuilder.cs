/*
 * Turns a server and its roles into one OtterScript "server" context statement. The roles are
 * expanded with their dependencies and sorted. Each role's configuration script is read from its
 * raft and compiled, and the compiled output is cached for five minutes under its role and raft
 * IDs. Each non-empty role becomes a "role" context block: its collect actions, then its script,
 * then an await. The server's own collect actions follow in an anonymous block. The result is null
 * if a raft cannot be opened or a script fails to compile, and also when there is nothing to run.
 * One static cache holds both the compiled scripts and the role-dependency lookup.
 */
using System.Runtime.Caching;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Servers;

public static class ServerPlanBuilder
{
    /// <summary>
    /// Shared by the compiled-script entries and the "RoleDependencyLookup" entry.
    /// </summary>
    private static MemoryCache cache = new("ServerPlanBuilder");

    public static void ClearCache()
    {
        // Every entry is dropped at once, so the next build recompiles the scripts and reloads the
        // dependencies.
        cache?.Dispose();
        cache = new MemoryCache("ServerPlanBuilder");
    }

    public static async ValueTask<SetContextStatement?> BuildConfigureServerStatementAsync(Servers_Extended server, IList<IServerRole> serverRoles, ILogSink? log = null, bool useCache = true)
    {
        log?.LogDebug($"Building OtterScript configuration for server \"{server.Server_Name}\" to target {serverRoles.Count} roles...");
        var statements = new List<Statement>();

        foreach (var role in GetRolesAndDependencies(serverRoles, true))
        {
            // Role 12 with no raft gives "12.0"; with raft 3 it gives "12.3".
            var key = $"{role.ServerRole_Id}.{role.Raft_Id ?? 0}";
            object? compilerOutput;
            if (useCache && cache.Contains(key))
            {
                compilerOutput = cache.Get(key);
            }
            else
            {
                // A failure to open any one raft aborts the whole build, not just this role.
                using var raft = role.Raft_Id == null ? Factory.CreateDefaultRaft() : Factory.CreateRaft(role.Raft_Id.Value);
                if (raft == null)
                {
                    log?.LogError($"Cannot open the raft (ID={role.Raft_Id}) associated with role {role.ServerRole_Name}.");
                    return null;
                }

                var raftItem = await raft.GetRaftItemAsync(RaftItemType.ConfigurationScript, role.ServerRole_Name);
                if (raftItem == null)
                {
                    // A placeholder is cached so a missing script is not looked up again for five
                    // minutes; it fails the ScriptProcessorOutput check below, so the role adds
                    // nothing.
                    compilerOutput = new object();
                }
                else
                {
                    using var scriptStream = raftItem.OpenRead();
                    compilerOutput = Compiler.Compile(scriptStream);
                }

                // When useCache is false, the cache is neither read nor written for scripts.
                if (useCache)
                    cache.Set(key, compilerOutput, DateTimeOffset.Now.AddMinutes(5));
            }

            if (compilerOutput is ScriptProcessorOutput output)
            {
                // A null Script means compilation failed: each error is logged and the whole
                // server build returns null.
                if (output.Script == null)
                {
                    foreach (var error in output.Errors)
                        log?.LogError(error.ToString());
                    log?.LogError($"Error processing role configuration script for {server.Server_Name}: {role.ServerRole_Name}");
                    return null;
                }

                var extraPackages = CollectStatements(role.CollectOperations_Csv).ToList();
                // A role with an empty script and no collect operations adds no block.
                if (output.Script.Statements.Length > 0 || extraPackages.Count > 0)
                {
                    statements.Add(
                        new SetContextStatement("role", role.ServerRole_Name, new ScopedStatementBlock(extraPackages.Concat(output.Script.Statements).Append(new AwaitStatement()), output.Script.Templates.Values))
                        {
                            Description = role.ServerRole_Name
                        }
                    );
                }
            }
        }

        // The server's collect actions come after every role block.
        var collectPackagesStatements = CollectStatements(server.CollectOperations_Csv).ToList();
        if (collectPackagesStatements.Count > 0)
        {
            statements.Add(
                new AnonymousBlockStatement(new ScopedStatementBlock(collectPackagesStatements))
                {
                    Description = "Additional Collection"
                }
            );
        }

        if (statements.Count > 0)
        {
            return new SetContextStatement("server", server.Server_Name, new ScopedStatementBlock(statements))
            {
                Description = server.Server_Name
            };
        }

        log?.LogDebug($"Nothing to do for server {server.Server_Name}");
        return null;

        // This is a lazy iterator; each ToList enumerates it once, so each warning is logged once.
        // Entries are not trimmed, so "a,,b" yields "a" and "b", while " b" is passed to TryParse
        // with its leading space.
        IEnumerable<Statement> CollectStatements(string? csv)
        {
            foreach (var s in (csv ?? string.Empty).Split(',').Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                var name = QualifiedName.TryParse(s);
                if (name == null || ExtensionsManager.TryGetOperation(name.Namespace, name.Name) == null)
                {
                    log?.LogWarning($"Unknown collect statement \"{s}\". Some packages may not be collected - an extension may be missing.");
                    continue;
                }

                yield return new ActionStatement(name);
            }
        }
    }

    /// <summary>
    /// ServerRoleComparer removes duplicate roles by ID, so a role reached through two dependents
    /// appears once.
    /// </summary>
    private static IEnumerable<IServerRole> GetRolesAndDependencies(IEnumerable<IServerRole> roles, bool sort)
    {
        var dependencyLookup = GetFromCache<ILookup<int, IServerRole>>(
            "RoleDependencyLookup",
            getDependencyLookup
        );

        // The lookup is keyed by the dependent role's ID and maps to the roles it depends on. A
        // role with no dependencies gets an empty sequence from the ILookup.
        static ILookup<int, IServerRole> getDependencyLookup()
        {
            using var c = new Context();

            var allRoles = c.ServerRoles_GetServerRolesSlim().ToSortedList(r => r.ServerRole_Id);
            return c.ServerRoles_GetServerRoleDependencies(null)
                .ToLookup(d => d.ServerRole_Id, d => (IServerRole)allRoles[d.DependsOn_ServerRole_Id]);
        }

        var all = roles.GetAllDependenciesInclusive(r => dependencyLookup[r.ServerRole_Id], new ServerRoleComparer());
        return sort ? all.TopologicalSort(r => dependencyLookup[r.ServerRole_Id], new ServerRoleComparer()) : all.ToList();
    }

    /// <summary>
    /// DBNull stands for a cached null so the factory is not rerun for five minutes. This path
    /// ignores useCache.
    /// </summary>
    private static T? GetFromCache<T>(string key, Func<T> valueFactory)
        where T : class
    {
        var cached = cache.Get(key);
        if (cached is T typed)
            return typed;

        if (cached is DBNull)
            return null;

        var value = valueFactory();
        cache.Set(key, value ?? (object)DBNull.Value, DateTimeOffset.Now.AddMinutes(5));
        return value;
    }

    private sealed class ServerRoleComparer : IEqualityComparer<IServerRole>
    {
        public bool Equals(IServerRole? x, IServerRole? y)
        {
            // Two nulls compare equal, because both sides become a null int?.
            return x?.ServerRole_Id == y?.ServerRole_Id;
        }

        public int GetHashCode(IServerRole? obj)
        {
            if (obj == null)
                return 0;

            return obj.ServerRole_Id.GetHashCode();
        }
    }
}
