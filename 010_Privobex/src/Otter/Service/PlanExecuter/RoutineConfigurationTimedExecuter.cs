/*
 * Finds servers due for routine configuration and runs a configuration plan on each in its own
 * background task. A pass loads all servers and keeps those that have a routine execution type and
 * no task already running under their name. When the pass was triggered with filters, it also
 * keeps only the matching server, role and environment. Each chosen server gets a task that builds
 * its plan, runs it through a ServicePlanExecuter with the raft's variables, then rebuilds it and
 * reruns while the rebuilt text differs, up to five restarts. A missing plan resets the server's
 * configuration to unknown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Execution.ResourcePools;
using Privobex.Otter.Extensibility.RaftRepositories;
using Privobex.Otter.FileSynchronization;
using Privobex.Otter.Local;
using Privobex.Otter.Messaging;
using Privobex.Otter.PlanExecuter;
using Privobex.TimedExecuter;

namespace Privobex.Otter.Service.PlanExecuter
{
    /// <summary>
    /// Monitors the servers by retrieving data and seeing if any servers need routines executed.
    /// </summary>
    internal sealed class RoutineConfigurationTimedExecuter : PlanTimedExecuterBase
    {
        private readonly ConcurrentDictionary<string, ServicePlanExecuter> runningConfigs = new ConcurrentDictionary<string, ServicePlanExecuter>(StringComparer.OrdinalIgnoreCase);

        public override bool AllowTrigger { get { return true; } }
        protected override int Throttle { get { return OtterConfig.Execution.RoutineConfigurationExecutionThrottle; } }

        /// <summary>
        /// Filters for a triggered pass; every field being null means no filter, which is also what
        /// a null args gives.
        /// </summary>
        internal struct ExecutionArgs
        {
            public int? ServerId;
            public int? ServerRoleId;
            public int? EnvironmentId;

            public bool None { get { return this.ServerId == null && this.ServerRoleId == null && this.EnvironmentId == null; } }
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken, object args)
        {
            // Untriggered passes supply null and keep the all-null default; any non-null args must
            // be a boxed ExecutionArgs, as built by ToArgs, or the unboxing cast throws.
            var execArgs = default(ExecutionArgs);
            if (args != null)
                execArgs = ((ExecutionArgs)args);

            if (execArgs.None)
                this.LogDebug("Getting list of servers for collection...");
            else
                this.LogDebug(string.Format("Getting list of servers for collection (S={0},R={1},E={2})...", execArgs.ServerId, execArgs.ServerRoleId, execArgs.EnvironmentId));

            using (var db = new DB.Context())
            {
                var servers = await db.Servers_GetServersAsync();

                // These filters run lazily as the loop advances, so each server's running-task
                // check happens just before that server is handled; a null ServerId filter keeps
                // every server.
                var filtered = servers
                    .Where(s => !this.IsTaskRunning(s.Server_Name))
                    .Where(s => s.RoutineExecutionType_Code != ServerRoutineExecutionType.None)
                    .Where(s => execArgs.ServerId == null || s.Server_Id == execArgs.ServerId);

                foreach (var server in filtered)
                {
                    // The full server record is fetched for every server, even when no role or
                    // environment filter is set, because its roles are also passed to the run.
                    var serverData = await db.Servers_GetServerAsync(server.Server_Id).ConfigureAwait(false);

                    if (execArgs.ServerRoleId != null)
                    {
                        // A server is skipped unless it holds the requested role, and likewise for
                        // the environment below; with S=3 and R=7, only server 3 is considered,
                        // and only if it holds role 7.
                        var hasRole = serverData.ServerRoles_Extended.Any(r => r.ServerRole_Id == execArgs.ServerRoleId.Value);
                        if (!hasRole)
                            continue;
                    }

                    if (execArgs.EnvironmentId != null)
                    {
                        var inEnv = serverData.Environments_Extended.Any(e => e.Environment_Id == execArgs.EnvironmentId.Value);
                        if (!inEnv)
                            continue;
                    }

                    // Maps the server's routine execution type onto the plan mode; None never
                    // reaches here because of the earlier filter.
                    var mode = AH.Switch<string, PlanExecutionMode>(server.RoutineExecutionType_Code)
                        .Case(ServerRoutineExecutionType.CollectOnly, PlanExecutionMode.CollectOnly)
                        .Case(ServerRoutineExecutionType.CollectAndExecute, PlanExecutionMode.CollectAndExecute)
                        .End();

                    // The task is registered under the server name, the same key the running-task
                    // filter above checks on later passes.
                    this.StartBackgroundTask(
                        server.Server_Name,
                        c => ExecuteConfigurationRunAsync(c, server, serverData.ServerRoles_Extended, mode),
                        string.Format("Configuring {0} server", server.Server_Name)
                    );
                }
            }
        }

        /// <summary>
        /// Runs one server's configuration inside a background task; exceptions are logged to the
        /// task context rather than thrown.
        /// </summary>
        private static async Task ExecuteConfigurationRunAsync(BackgroundTaskContext<string> context, Servers_Extended server, IList<ServerRoles_Extended> roles, PlanExecutionMode mode)
        {
            try
            {
                var plan = BuildConfigurationPlan(server, roles, context);
                // No plan means nothing to configure, so the server's stored configuration is
                // marked unknown instead of running anything.
                if (plan == null)
                {
                    context.LogDebug(string.Format("Resetting configuration data on {0} because there is no plan to run.", server.Server_Name));

                    DB.Servers_SetUnknownConfiguration(server.Server_Id);

                    return;
                }

                var serverName = server.Server_Name;
                // Servers with no raft name use the default raft, both for variables and for the
                // executer.
                var raftName = server.Raft_Name ?? RaftRepository.DefaultName;
                var restartCount = 0;
                while (true)
                {
                    // The text of the plan about to run is kept so the rebuilt plan can be
                    // compared with it afterwards.
                    var configPlanText = GetPlanText(plan);

                    IReadOnlyDictionary<RuntimeVariableName, string> variables;
                    // Variables are read from the raft again on every run, so a restart sees
                    // current raft values; the repository is closed before execution starts.
                    using (var rep = RaftRepository.OpenRaft(raftName))
                    {
                        variables = rep.GetVariables();
                    }

                    // Only this server is allowed as a server context, and the root context points
                    // at it by ID.
                    var executer = new ServicePlanExecuter(plan, mode, false, raftName, variables, new OtterContext().WithServer(server.Server_Id), new[] { server.Server_Name });

                    try
                    {
                        // Registered before running and removed in finally, so the running list
                        // holds the executer only while it runs, even if RunAsync throws.
                        AddToRunningList(executer);

                        context.LogInformation(string.Format("Beginning execution for {0}...", serverName));
                        await executer.RunAsync().ConfigureAwait(false);
                        context.LogInformation(string.Format("Execution for {0} completed successfully.", serverName));
                    }
                    catch (Exception ex)
                    {
                        context.LogWithDetails(MessageLevel.Error, string.Format("Unhandled exception during execution for {0}.", serverName), ex.ToString());
                    }
                    finally
                    {
                        RemoveFromRunningList(executer);
                        // Resource pool holds are released only when an execution ID was assigned.
                        if (executer.ExecutionId != null)
                            ResourcePoolManager.Instance.ReleaseAllForExecution(executer.ExecutionId.Value);
                    }

                    // rebuild the plan and determine if it changed, if so, restart again
                    try
                    {
                        plan = BuildConfigurationPlan(server, roles, context);

                        // Each change increments restartCount, and the sixth change stops with a
                        // warning, so one task runs a server at most six times: a first run plus
                        // five restarts.
                        if (configPlanText != GetPlanText(plan))
                        {
                            restartCount++;
                            if (restartCount > 5)
                            {
                                context.LogWarning(string.Format("Configuration plan for {0} restarted too many times.", serverName));
                                return;
                            }

                            context.LogInformation(string.Format("Configuration plan for {0} has changed; restarting...", serverName));
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while rebuilding is logged, and the break below then ends the
                        // loop without another run.
                        context.LogWithDetails(MessageLevel.Error, string.Format("Unhandled exception attempting to build configuration plan for {0}.", serverName), ex.ToString());
                    }

                    // Reached when the plan text is unchanged or the rebuild failed.
                    break;
                }
            }
            catch (Exception ex)
            {
                context.LogWithDetails(MessageLevel.Error, "Unhandled exception attempting to run configuration for " + server.Server_Name, ex.ToString());
            }
        }

        /// <summary>
        /// Converts a trigger message into the boxed args that ExecuteAsync unboxes.
        /// </summary>
        internal static object ToArgs(RoutineConfigurationTimedExecuterMessage message)
        {
            return new ExecutionArgs
            {
                ServerId = message.ServerId,
                ServerRoleId = message.ServerRoleId,
                EnvironmentId = message.EnvironmentId
            };
        }


        /// <summary>
        /// Unindented script text is the key for change detection, so only changes that alter the
        /// written script cause a restart.
        /// </summary>
        private static string GetPlanText(ScopedStatementBlock plan)
        {
            using (var writer = new System.IO.StringWriter())
            {
                var scriptWriter = new ScriptWriter(writer) { Indent = false };
                plan.Write(scriptWriter);

                return writer.ToString();
            }
        }
    }
}
