/*
 * Gathers servers for routine configuration collection and queues one configuration execution per
 * server, either on the timed interval or when triggered by a message. A trigger can narrow the
 * set to one server, or to servers in a role and/or an environment. Servers whose usage code is
 * "N" are always excluded. A server that already has an active routine configuration execution is
 * skipped rather than queued twice. The execution dispatcher is then signalled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Messaging;
using Privobex.Otter.Servers;
using Privobex.Otter.Service.Executions;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Routine Configuration")]
    [Description("Initiates executions to gather configuration from servers.")]
    internal sealed class RoutineConfigurationRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// The throttle setting is read as seconds, since the constructor takes hours, minutes and
        /// seconds.
        /// </summary>
        public override TimeSpan? TimedInterval => new TimeSpan(0, 0, OtterConfig.Execution.RoutineConfigurationExecutionThrottle);

        protected override async Task RunAsync(CancellationToken cancellationToken, object args)
        {
            // The plan builder cache is cleared at the start of every run, before any server data
            // is read.
            ServerPlanBuilder.ClearCache();

            using (var db = new Context())
            {
                // Both filters start by accepting every server and are applied together, so role
                // and environment narrowing intersect. For example, role servers {1,2,3} and
                // environment servers {2,5} leave only server 2.
                var filter1 = new Func<Servers_Extended, bool>(s => true);
                var filter2 = new Func<Servers_Extended, bool>(s => true);

                if (args is TriggerRoutineConfigurationRunnerMessage m)
                {
                    // A specific server ID takes precedence, and any role or environment in the
                    // message is then ignored.
                    if (m.ServerId != null)
                    {
                        filter1 = s => s.Server_Id == m.ServerId.Value;
                    }
                    else
                    {
                        if (m.ServerRoleId != null)
                        {
                            var serverRole = await db.ServerRoles_GetServerRoleAsync(m.ServerRoleId);
                            var serversInRoles = await db.Servers_GetServersByRoleNameAsync(serverRole.ServerRole_Name);
                            var serversInRole = serversInRoles.Select(s => s.Server_Id).ToSortedSet();
                            filter1 = s => serversInRole.Contains(s.Server_Id);
                        }

                        if (m.EnvironmentId != null)
                        {
                            var environmentServers = await db.EnvironmentServers_GetEnvironmentServersAsync();
                            var serversInEnvironment = environmentServers.Where(e => e.Environment_Id == m.EnvironmentId.Value).Select(e => e.Server_Id).ToSortedSet();
                            filter2 = s => serversInEnvironment.Contains(s.Server_Id);
                        }
                    }
                }

                LogSink.LogDebug(this, "Getting list of servers for collection...");

                List<Servers_Extended> servers = (await db.Servers_GetServersAsync(null))
                    .Where(s => s.RoutineConfigurationUsage_Code != "N")
                    .Where(filter1)
                    .Where(filter2)
                    .ToList();

                if (servers.Count > 0)
                {
                    foreach (var server in servers)
                    {
                        // AddToActiveList returns false when the server is already active, and in
                        // that case no execution is created.
                        if (ActiveRoutineConfigurationExecution.AddToActiveList(server.Server_Id))
                        {
                            await db.Executions_CreateExecutionAsync("C", null, null, null, null, null, server.Server_Id);
                        }
                        else
                        {
                            LogSink.LogDebug(this, $"Routine configuration is already executing for server ID={server.Server_Id}.");
                        }
                    }

                    // The dispatcher is signalled whenever any server matched, even if every one
                    // of them was skipped as already active.
                    OtterServiceMessengerServer.RunExecuter("Execution Dispatcher");
                }
            }
        }
    }
}
