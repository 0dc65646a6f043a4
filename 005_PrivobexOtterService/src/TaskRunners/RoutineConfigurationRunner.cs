/*
 * Queues configuration-collection executions for servers on a timer or when a trigger message
 * arrives. Each run clears the server plan cache and picks servers whose routine configuration
 * usage code is not "N", optionally narrowed by the message. It then creates one "C" execution per
 * server not already marked active and wakes the execution dispatcher to run them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using static Privobex.Otter.Data.DB;
using Privobex.Otter.Licensing;
using Privobex.Otter.Messaging;
using Privobex.Otter.Service.Executions;
using Privobex.Otter.Servers;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Routine Configuration")]
[Description("Initiates executions to gather configuration from servers.")]
internal sealed class RoutineConfigurationRunner : TaskRunner
{
    /// <summary>
    /// The throttle setting is read as seconds; for example, 300 gives a five-minute interval.
    /// </summary>
    public override TimeSpan TimedInterval => new(0, 0, OtterConfig.Execution.RoutineConfigurationExecutionThrottle);

    protected override async Task RunAsync(object args, CancellationToken cancellationToken)
    {
        ServerPlanBuilder.ClearCache();
        using var db = new Context();

        // Both filters start out accepting every server, so a timed run with no message covers all
        // eligible servers. When both are set, they are applied one after the other, so a server
        // must pass both.
        Func<Data.Tables.Servers_Extended, bool> filter1 = s => true;
        Func<Data.Tables.Servers_Extended, bool> filter2 = s => true;

        if (args is TriggerRoutineConfigurationRunnerMessage m)
        {
            // A specific server ID takes precedence, so any role or environment in the message is
            // ignored.
            if (m.ServerId != null)
            {
                filter1 = s => s.Server_Id == m.ServerId.Value;
            }
            else
            {
                if (m.ServerRoleId != null)
                {
                    var role = await db.ServerRoles_GetServerRoleAsync(m.ServerRoleId);
                    var serversInRole = (await db.Servers_GetServersByRoleNameAsync(role?.ServerRole_Name)).Select(s => s.Server_Id).ToSortedSet();
                    filter1 = s => serversInRole.Contains(s.Server_Id);
                }
                if (m.EnvironmentId != null)
                {
                    var serversInEnvironment = (await db.EnvironmentServers_GetEnvironmentServersAsync()).Where(e => e.Environment_Id == m.EnvironmentId.Value).Select(e => e.Server_Id).ToSortedSet();
                    filter2 = s => serversInEnvironment.Contains(s.Server_Id);
                }
            }
        }

        this.LogDebug("Getting list of servers for collection...");

        var servers = (await db.Servers_GetServersAsync())
            .Where(s => s.RoutineConfigurationUsage_Code != "N")
            .Where(filter1)
            .Where(filter2)
            .ToList();

        // The licence check only runs when there is work, so an empty selection ends quietly
        // without logging an error.
        if (servers.Count > 0)
        {
            if (!LicensingInformation.ConfigurationDriftSupported)
            {
                this.LogError("Configuration Drift Detection & Remediation is not supported in Otter Basic.");
                return;
            }
            foreach (var server in servers)
            {
                // A false result means an execution is already active for this server, which
                // prevents duplicate executions.
                if (ActiveRoutineConfigurationExecution.AddToActiveList(server.Server_Id))
                {
                    await db.Executions_CreateExecutionAsync(ExecutionType_Code: "C", Server_Id: server.Server_Id);
                }
                else
                {
                    this.LogDebug($"Routine configuration is already executing for server ID={server.Server_Id}.");
                }
            }

            // The dispatcher is woken once after the loop, even when every server was skipped as
            // already active.
            OtterServiceMessengerServer.RunTaskRunner("Execution Dispatcher");
        }
    }
}
