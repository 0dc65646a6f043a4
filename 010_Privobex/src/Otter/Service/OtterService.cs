/*
 * Hosts the task runners as a singleton service. Start initializes shared and product
 * configuration, optional usage diagnostics, TLS 1.2, extension paths and the agent connection
 * factories. It then builds the task runner manager, hands it to the service messenger, and starts
 * the dispatchers and the heartbeat runner. Stop halts the dispatchers, clears the log messengers
 * and shuts down diagnostics.
 */
using System;
using System.Data.SqlClient;
using System.Net;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.Agents;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.Messaging;
using Privobex.Otter.Service.Agents;
using Privobex.Otter.Service.TaskRunners;
using Privobex.ServiceMessaging;
using Privobex.WindowsServices;

namespace Privobex.Otter.Service
{
    internal sealed class OtterService : PrivobexService
    {
        private const string DefaultServiceName = "INEDOOTTERSVC";

        private OtterTaskRunnerManager manager;

        public static OtterService Instance { get; } = new OtterService();
        public override string Name => GetServiceName();

        private OtterService()
        {
        }

        protected override void OnStart()
        {
            SharedConfig.Initialize();
            if (OtterConfig.Diagnostics.CeipEnabled == 1)
            {
                Loupe.Enable("Otter", "Otter Service", typeof(OtterService).Assembly.GetName().Version);
            }

            // |= adds TLS 1.2 and keeps every protocol that is already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            ExtensionsManager.SetEnvironmentConfiguration(
                OtterConfig.Extensions.ExtensionsPath,
                OtterConfig.Extensions.CommonCachePath,
                OtterConfig.Extensions.BuiltInExtensionsPath
            );

            OtterSdkConfig.Initialize();

            // Push and pull TCP agents share one connection factory, while PowerShell and SSH
            // agents each have their own.
            AgentConnectionFactory.Register<TcpAgent>(PrivobexAgentConnection.CreateAsync);
            AgentConnectionFactory.Register<PullTcpAgent>(PrivobexAgentConnection.CreateAsync);
            AgentConnectionFactory.Register<PowerShellAgent>(PowerShellAgentConnection.CreateAsync);
            AgentConnectionFactory.Register<SshAgent>(SshAgentConnection.CreateAsync);

            this.manager = OtterTaskRunnerManager.Create();

            // The messenger starts before the dispatchers, with the manager already attached, so
            // incoming run and status requests can reach it.
            OtterServiceMessengerServer.InitializeAndStartServiceMessenger(OtterConfig.Service.MessengerEndpoint, this.manager);

            // Execution records are cleaned up at startup only when high availability mode is off.
            if (!OtterConfig.Service.HighAvailabilityMode)
            {
                DB.Executions_ServiceStartCleanup();
            }
            this.manager.StartDispatchers();
            this.manager.StartHeartBeatTaskRunner();
        }

        protected override void OnStop()
        {
            // The null check lets stop run even when start failed before the manager was created,
            // and clearing the field makes a second stop do nothing.
            if (this.manager != null)
            {
                this.manager.StopDispatchers();
                this.manager = null;
            }
            Logger.ClearMessengers();
            Loupe.Shutdown();
        }

        private static string GetServiceName()
        {
            // Reading the name may need the database, and a SqlException makes the name fall back
            // to the default.
            try { return OtterConfig.Service.Name; }
            catch (SqlException) { return DefaultServiceName; }
        }
    }
}
