/*
 * Builds and runs routine configuration for one server as an OtterScript execution wrapped in a
 * "serverlock" context. The server's routine configuration usage code picks collect-only or
 * collect-and-execute mode. The server is recorded as latest before the build. A static,
 * lock-guarded set tracks which servers have one running; AddToActiveList reports whether the
 * server was newly added, and the execution always removes its server when it ends.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Otter.Data;
using Privobex.Otter.Service.PlanExecuter;
using Privobex.Otter.Servers;

namespace Privobex.Otter.Service.Executions;

internal sealed class ActiveRoutineConfigurationExecution : ActiveOtterScriptExecution
{
    private readonly int serverId;

    private ActiveRoutineConfigurationExecution(OtterScriptExecuter executer, string description, int serverId)
        : base(executer, description)
    {
        this.serverId = serverId;
    }

    /// <summary>
    /// Shared by all instances and guarded by locking on the set itself.
    /// </summary>
    private static SortedSet<int> activeRoutineConfigServers = new();

    protected override async Task ExecuteInternalAsync()
    {
        try
        {
            await base.ExecuteInternalAsync();
        }
        finally
        {
            // Removal runs in finally, so a failed run does not leave the server marked as active.
            RemoveFromActiveList(this.serverId);
        }
    }

    public static bool AddToActiveList(int serverId)
    {
        lock (activeRoutineConfigServers)
        {
            // Returns false when the server is already in the set; a duplicate is not added again.
            return activeRoutineConfigServers.Add(serverId);
        }
    }

    public static void RemoveFromActiveList(int serverId) 
    {
        lock (activeRoutineConfigServers)
        {
            activeRoutineConfigServers.Remove(serverId);
        }
    }

    public static async Task<ActiveExecution?> CreateRoutineConfigurationExecutionAsync(int executionId, int serverId, ProvisionalLogger log)
    {
        var (server, roles, environments) = await DB.Servers_GetServerAsync(serverId);

        // "V" and "M" both collect only, "A" collects and executes, and any other code falls to
        // ExecuteOnly, which is rejected below.
        var configurationPlanMode = server.RoutineConfigurationUsage_Code switch
        {
            "V" => PlanExecutionMode.CollectOnly,
            "M" => PlanExecutionMode.CollectOnly,
            "A" => PlanExecutionMode.CollectAndExecute,
            _ => PlanExecutionMode.ExecuteOnly
        };

        // mark initial execution IDs (always marks Last, marks LastWithStatements when CollectAndExecute)
        DB.Executions_SetLatestOnServers(
            serverId.ToString(),
            LatestCollection_Execution_Id: executionId,
            LatestRemediation_Execution_Id: configurationPlanMode == PlanExecutionMode.CollectAndExecute
                ? executionId 
                : null
        );

        // The latest ids were already written above, so a rejected server still has this execution
        // recorded as its latest collection.
        if (configurationPlanMode == PlanExecutionMode.ExecuteOnly)
        {
            log.LogError($"Server {server.Server_Name} has an unexpected configuration setting (ExecuteOnly).");
            return null;
        }

        var context = await ServerPlanBuilder.BuildConfigureServerStatementAsync(
            server,
            [.. roles],
            log
        );

        // A null context means the build failed; its messages stay in the provisional log.
        if (context == null)
            return null;

        // The server statement is nested in a "serverlock" context block so the whole
        // configuration runs inside it.
        var block = new Privobex.ExecutionEngine.ScopedStatementBlock([
            new Privobex.ExecutionEngine.SetContextStatement(
                "serverlock",
                null,
                new Privobex.ExecutionEngine.ScopedStatementBlock([context])
            )
        ]);

        return new ActiveRoutineConfigurationExecution(
            new OtterScriptExecuter(
                executionId,
                block,
                configurationPlanMode,
                false,
                null,
                new OtterContext(null, serverId),
                [server.Server_Name],
                log.GetMessages(),
                null
            ),
            $"Configuring {server.Server_Name} server",
            serverId
        );
    }
}
