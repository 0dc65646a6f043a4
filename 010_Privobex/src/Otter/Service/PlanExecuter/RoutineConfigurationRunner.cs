/*
 * Queues routine configuration executions for servers, either on a timer whose interval in seconds
 * comes from configuration or when triggered with a RoutineConfigurationTimedExecuterMessage that
 * narrows the set of servers. Servers whose routine execution type is None are excluded. For each
 * remaining server, an execution row is created only if the server can be added to the active
 * routine list. The runner named Execution Dispatcher is then asked to run.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Messaging;
using Privobex.Otter.Service.Executions;
using Privobex.TaskScheduling;

namespace Privobex.Otter.Service.PlanExecuter
{
    [DisplayName("Routine Configuration")]
    [Description("Initiates executions to gather configuration from servers.")]
    internal sealed class RoutineConfigurationRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => new TimeSpan(0, 0, OtterConfig.Execution.RoutineConfigurationExecutionThrottle);

        protected override async Task RunAsync(CancellationToken cancellationToken, object args)
        {
            ActiveOtterScriptExecution.ClearCache();

            using (var db = new Context())
            {
                // Both filters start out accepting every server; a message can replace either one,
                // and a server must pass both to be eligible.
                Func<Data.Tables.Servers_Extended, bool> serverFilter = s => true;
                Func<Data.Tables.Servers_Extended, bool> environmentFilter = s => true;

                if (args is RoutineConfigurationTimedExecuterMessage message)
                {
                    // A server id takes precedence, so any role or environment in the same message
                    // is then ignored.
                    if (message.ServerId != null)
                    {
                        serverFilter = s => s.Server_Id == message.ServerId.Value;
                    }
                    else
                    {
                        if (message.ServerRoleId != null)
                        {
                            var serverRole = await db.ServerRoles_GetServerRoleAsync(message.ServerRoleId);
                            var servers = await db.Servers_GetServersByRoleNameAsync(serverRole.ServerRole_Name);

                            // The ids go into a sorted set so that each filter check is a lookup
                            // rather than a scan of the server list.
                            var serversInRole = servers.Select(s => s.Server_Id).ToSortedSet();

                            serverFilter = s => serversInRole.Contains(s.Server_Id);
                        }

                        // Role and environment combine: when both are set, a server must be in the
                        // role and also in the environment.
                        if (message.EnvironmentId != null)
                        {
                            var environments = await db.EnvironmentServers_GetEnvironmentServersAsync();

                            var serversInEnvironment = environments.Where(e => e.Environment_Id == message.EnvironmentId.Value).Select(e => e.Server_Id).ToSortedSet();

                            environmentFilter = s => serversInEnvironment.Contains(s.Server_Id);
                        }
                    }
                }

                this.LogDebug("Getting list of servers for collection...");

                var eligibleServers = (await db.Servers_GetServersAsync()).Where(s => s.RoutineExecutionType_Code != ServerRoutineExecutionType.None)
                                                                          .Where(serverFilter)
                                                                          .Where(environmentFilter)
                                                                          .ToList();

                if (eligibleServers.Count > 0)
                {
                    foreach (var server in eligibleServers)
                    {
                        if (ActiveRoutineConfigurationExecution.AddToActiveList(server.Server_Id))
                        {
                            await db.Executions_CreateExecutionAsync(server.RoutineExecutionType_Code, server_Id: server.Server_Id);
                        }
                        else
                        {
                            this.LogDebug($"Routine configuration is already executing for server ID={server.Server_Id}.");
                        }
                    }
                    // Reached whenever at least one server was eligible, even if every one was
                    // already active and no new row was created.
                    OtterWeb.RunExecuter("Execution Dispatcher");
                }
            }
        }
    }
}
