/*
 * Builds one configuration plan for a server by compiling the configuration scripts of its roles,
 * their dependencies and the server itself from raft repositories. It also keeps a process-wide
 * registry of running plan executers keyed by execution id. BuildConfigurationPlan loads every
 * role and dependency edge from the database, expands and orders the requested roles with that
 * dependency data, and wraps each compiled role script in a role-context block. The server's own
 * script is added after the role blocks as an anonymous block. An executer enters the registry
 * only when its ExecutionIdChanged event fires with a non-null id; GetExecuter reads the registry
 * and RemoveFromRunningList drops entries, all under a lock on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.RaftRepositories;
using Privobex.Otter.PlanExecuter;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal abstract class PlanTimedExecuterBase : TimedExecuter
    {
        /// <summary>
        /// Shared by all derived executers and all threads, so every access locks this list. Weak
        /// references let an executer be collected even if it is never removed, in which case
        /// GetExecuter returns null.
        /// </summary>
        private static readonly SortedList<int, WeakReference<OtterPlanExecuterBase>> executingPlans = new SortedList<int, WeakReference<OtterPlanExecuterBase>>();

        protected PlanTimedExecuterBase()
        {
        }

        public static OtterPlanExecuterBase GetExecuter(int id)
        {
            lock (executingPlans)
            {
                OtterPlanExecuterBase executer = null;
                // An unknown id yields a null reference, so TryGetTarget is skipped and executer
                // stays null; a collected target also leaves it null.
                executingPlans.GetValueOrDefault(id)?.TryGetTarget(out executer);
                return executer;
            }
        }

        protected static ScopedStatementBlock BuildConfigurationPlan<T>(Servers_Extended server, IList<ServerRoles_Extended> roles, BackgroundTaskContext<T> context) where T : IEquatable<T>
        {
            var scripts = new List<Statement>();

            // Despite its name, this holds the server name, which is also the raft item name for
            // the server configuration.
            var roleName = server.Server_Name;

            context.LogDebug($"Building configuration plan for server {roleName} to target {roles.Count} roles.");

            string raftName = RaftRepository.DefaultName;

            SortedList<int, ServerRoles_Extended> allRoles;
            ILookup<int, ServerRoles_Extended> dependencyLookup;

            using (var context2 = new Context())
            {
                // Both queries are materialized before the database context is disposed. Indexing
                // allRoles throws KeyNotFoundException if a dependency names a role id that the
                // role query did not return.
                allRoles = context2.ServerRoles_GetServerRoles().ToSortedList(r => r.ServerRole_Id);
                dependencyLookup = context2.ServerRoles_GetServerRoleDependencies()
                    .ToLookup(d => d.ServerRole_Id, d => allRoles[d.DependsOn_ServerRole_Id]);
            }

            // Roles are compared by ServerRole_Id through ServerRoleComparer, so separate objects
            // for the same role count as one while expanding and ordering by dependencyLookup.
            foreach (var thisRole in roles.GetAllDependenciesInclusive(r => dependencyLookup[r.ServerRole_Id], new ServerRoleComparer()).TopologicalSort(r => dependencyLookup[r.ServerRole_Id], new ServerRoleComparer()))
            {
                var thisRoleName = thisRole.ServerRole_Name;

                raftName = thisRole.Raft_Name ?? RaftRepository.DefaultName;

                using (var raft = RaftRepository.OpenRaft(raftName))
                {
                    // A missing raft skips only this role, but a role script that fails to compile
                    // aborts the whole plan below.
                    if (raft == null)
                    {
                        context.LogError($"Cannot open the raft ({raftName}) associated with role {thisRoleName}.");
                        continue;
                    }

                    ScriptProcessorOutput scriptResult;

                    using (var stream = raft.OpenRaftItem(RaftItemType.ServerRoleConfiguration, thisRoleName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        if (stream == null)
                        {
                            context.LogDebug($"{thisRoleName} does not have a configuration plan in raft {raftName}.");
                            // Skipping here also skips this role's collect operations, because
                            // they are only gathered after a script is found.
                            continue;
                        }

                        context.LogDebug($"Processing role configuration plan {thisRoleName}...");

                        scriptResult = Compiler.Compile(stream);
                    }

                    if (scriptResult.Script == null)
                    {
                        context.LogWithDetails(MessageLevel.Error, $"Error processing role configuration script for {roleName}: {thisRole}", string.Join(Environment.NewLine, scriptResult.Errors));
                        return null;
                    }

                    // ToList runs the lazy iterator once, so unknown-operation warnings are logged
                    // once and Count can be tested.
                    var collectStatements = GetCollectStatements(thisRole.CollectOperations_Csv).ToList();

                    if (scriptResult.Script.Statements.Count > 0 || collectStatements.Count > 0)
                    {
                        // Collect statements run before the role's own statements, inside a block
                        // that binds the role name to the "role" context variable; roles with
                        // neither are left out.
                        scripts.Add(new SetContextStatement("role", thisRole.ServerRole_Name, new ScopedStatementBlock(collectStatements.Concat(scriptResult.Script.Statements), scriptResult.Script.Templates.Values)) { Description = thisRole.ServerRole_Name });
                    }
                }
            }

            context.LogDebug("Finished processing role configuration plans.");

            raftName = server.Raft_Name ?? RaftRepository.DefaultName;

            ScriptProcessorOutput serverScriptResult;

            using (var raft = RaftRepository.OpenRaft(raftName))
            {
                if (raft == null)
                {
                    context.LogError($"Cannot open the raft ({raftName}) associated with the server {roleName}.");
                    // Unlike a missing role raft, a missing server raft discards every role block
                    // already built.
                    return null;
                }

                using (var stream = raft.OpenRaftItem(RaftItemType.ServerConfiguration, roleName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    if (stream == null)
                    {
                        context.LogDebug($"{roleName} does not have a configuration plan in raft {raftName}.");
                        // Null means "no server plan", which differs from a compile failure: that
                        // gives a result whose Script is null.
                        serverScriptResult = null;
                    }
                    else
                    {
                        context.LogDebug($"Processing server configuration plan {roleName}...");

                        serverScriptResult = Compiler.Compile(stream);
                    }
                }
            }

            if (serverScriptResult != null)
            {
                if (serverScriptResult.Script == null)
                {
                    context.LogWithDetails(MessageLevel.Error, $"Error processing server configuration script for {roleName}", string.Join(Environment.NewLine, serverScriptResult.Errors));
                    return null;
                }

                // The server's collect operations are only used when the server has its own
                // configuration item.
                var collectStatements = GetCollectStatements(server.CollectOperations_Csv).ToList();

                if (serverScriptResult.Script.Statements.Count > 0 || collectStatements.Count > 0)
                {
                    // Appended last, so the server block follows every role block and has no role
                    // context.
                    scripts.Add(new AnonymousBlockStatement(new ScopedStatementBlock(collectStatements.Concat(serverScriptResult.Script.Statements), serverScriptResult.Script.Templates.Values)) { Description = roleName });
                }
            }

            // Null is returned both for errors and when there is nothing to run; only the log
            // tells these cases apart.
            if (scripts.Count > 0)
            {
                context.LogDebug($"Finished processing {scripts.Count} scripts.");
                return new ScopedStatementBlock(scripts);
            }
            else
            {
                context.LogDebug("Nothing to do for server " + roleName);
                return null;
            }

            // Entries are not trimmed, and blank ones are dropped: "A,,B" yields "A" and "B",
            // while " B" is passed to TryParse with its leading space.
            IEnumerable<Statement> GetCollectStatements(string csv)
            {
                foreach (var statement in (csv ?? string.Empty).Split(',').Where(s => !string.IsNullOrWhiteSpace(s)))
                {
                    var name = QualifiedName.TryParse(statement);
                    // Unparseable or unregistered operations are skipped with a warning instead of
                    // failing the plan.
                    if (name == null || ExtensionsManager.TryGetOperation(name.Namespace, name.Name) == null)
                    {
                        context.LogWarning($"Unknown collect statement \"{statement}\". Some packages may not be collected - an extension may be missing.");
                        continue;
                    }

                    yield return new ActionStatement(name);
                }
            }
        }

        protected static void AddToRunningList(OtterPlanExecuterBase executer)
        {
            // Each change to a non-null id stores the executer under that id, replacing any
            // earlier entry with the same id.
            executer.ExecutionIdChanged += (s, e) =>
            {
                lock (executingPlans)
                {
                    var id = ((OtterPlanExecuterBase)s).ExecutionId;
                    if (id != null)
                        executingPlans[id.Value] = new WeakReference<OtterPlanExecuterBase>(executer);
                }
            };
        }
        protected static void RemoveFromRunningList(OtterPlanExecuterBase executer)
        {
            lock (executingPlans)
            {
                // Only the executer's current id is removed.
                var id = executer.ExecutionId;
                if (id != null)
                    executingPlans.Remove(id.Value);
            }
        }

        private sealed class ServerRoleComparer : IEqualityComparer<ServerRoles_Extended>
        {
            /// <summary>
            /// Roles are equal when their ids match; two nulls are equal, and null never equals a
            /// role because int? null differs from any id.
            /// </summary>
            public bool Equals(ServerRoles_Extended x, ServerRoles_Extended y) => x?.ServerRole_Id == y?.ServerRole_Id;
            public int GetHashCode(ServerRoles_Extended obj) => obj == null ? 0 : obj.ServerRole_Id.GetHashCode();
        }
    }
}
