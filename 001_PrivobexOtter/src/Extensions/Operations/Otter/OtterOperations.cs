/*
 * Provides two operations: one keeps a server record matching a template, and one restarts the
 * server currently in context. On collection the server operation reads the existing record and
 * turns it, together with the template, into a configuration; on configuration it hands the whole
 * template to ServerConfiguration.SetServer. Both of those methods run synchronously and return
 * completed tasks. The restart operation clamps its two delays, then asks the connected agent to
 * restart and waits for it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Extensibility.Operations;
using Privobex.Otter.Extensions.Agents;
using Privobex.Otter.Extensions.Configurations.Otter;

namespace Privobex.Otter.Extensions.Operations.Otter
{
    [DisplayName("Ensure Server")]
    [Description("Ensures that a server exists within Otter.")]
    [ScriptAlias("Ensure-Server")]
    [ScriptNamespace("Otter", PreferUnqualified = true)]
    [Tag("otter")]
    [Example(@"
# ensures that the specified server is present within Otter
Ensure-Server(
    Name: HdarsWin12e-1A-dev,
    Roles: @(windows-east, development-1A, integration-1A),
    Environments: @(development),
    RoutineExecutionType: N  # don't automatically detect drift for this server,
    AgentConfigurationXml: >><Privobex.Otter.Extensions.Agents.Tcp.TcpAgent Assembly=""OtterCoreEx"">
<Properties HostName=""HdarsWin12e-1A-dev"" Port=""46336"" SslRequired=""False"" />
</Privobex.Otter.Extensions.Agents.Tcp.TcpAgent>>>
);
")]
    public sealed class EnsureServerOperation : EnsureOperation<ServerConfiguration>
    {
        public override Task<PersistedConfiguration?> CollectAsync(IOperationCollectionContext context)
        {
            // Template may be null here, and then a null name is passed to the lookup; FromOtter
            // receives both the found record and the template.
            var s = Data.DB.Servers_GetServer(null, this.Template?.ServerName);
            return EnsureOperation.Complete(ServerConfiguration.FromOtter(this, s, this.Template));
        }

        public override Task ConfigureAsync(IOperationExecutionContext context)
        {
            // The template must be set here, and it is passed whole to SetServer.
            ServerConfiguration.SetServer(this, this.Template!);
            return EnsureOperation.Complete();
        }
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Ensure Server ", new Hilite(config["ServerName"]))
            );
        }

    }

    [ScriptAlias("Restart-Server")]
    [DisplayName("Restart Server")]
    [Description("Restarts a server and waits for it to become available again.")]
    [Note("The After and MinimumDelay properties are advanced options, and determine how many seconds to wait before the operating system shutdown is initiated (default and minimum value is 5), and how many seconds to wait until attempting to reconnect to the agent (default and minimum value is 15). These generally should be kept at defaults, unless the server takes an extraordinary time to shutdown.")]
    [Note("If the server is used by another operation before this operation completes, then the results are undefined.")]
    [ScriptNamespace("Otter", PreferUnqualified = true)]
    [Tag("otter")]
    [Example(@"
    # restart the current server after 10 seconds
    Restart-Server(
        After: 10
    );")]
    public sealed class RestartServerOperation : ExecuteOperation
    {
        /// <summary>
        /// Seconds before shutdown starts; values below 5, including the default 0, are raised to 5
        /// at run time.
        /// </summary>
        [ScriptAlias("After")]
        [DisplayName("Restart after")]
        [PlaceholderText("default (immediately)")]
        [Description("Number of seconds to wait before initiating the restart.")]
        public int GracePeriodSeconds { get; set; }

        [ScriptAlias("MinimumDelay")]
        [DisplayName("Minimum reconnect wait")]
        [PlaceholderText("default (15 seconds)")]
        [Description("Number of seconds to wait after initiating the restart before polling the server to determine if the restart was completed. If this is set too low, the restart operation could appear to succeed before the restart even occurs. Make sure this value is long enough for the server to begin to shut down.")]
        public int MinimumDelay { get; set; }

        public async override Task ExecuteAsync(IOperationExecutionContext context)
        {
            // Without a server name in context there is nothing to restart, so the operation logs
            // an error and ends.
            if (context.ServerName == null)
            {
                this.LogError("There is no server currently in context.");
                return;
            }

            // Both delays are clamped before logging, so the logged values are the ones used.
            // Grace is at least 5 seconds and the reconnect wait at least grace plus 10: After 0
            // and MinimumDelay 0 give 5 and 15; After 10 and MinimumDelay 12 give 10 and 20; a
            // MinimumDelay of 60 stays 60.
            this.GracePeriodSeconds = Math.Max(this.GracePeriodSeconds, 5);
            this.MinimumDelay = Math.Max(this.GracePeriodSeconds + 10, this.MinimumDelay);
            this.LogInformation("Restarting " + context.ServerName + " server...");
            this.LogDebug("GracePeriod: " + this.GracePeriodSeconds);
            this.LogDebug("MinimumDelay: " + this.MinimumDelay);
            // In simulation the restart is skipped, yet the completion message is still logged.
            // The agent is cast through object to ConnectingAgent, so an agent of another type
            // throws an InvalidCastException.
            if (!context.Simulation)
                await ((ConnectingAgent)(object)context.Agent).RestartAsync(TimeSpan.FromSeconds(this.GracePeriodSeconds), TimeSpan.FromSeconds(this.MinimumDelay), context.CancellationToken).ConfigureAwait(false);

            this.LogInformation("Server restarted.");
        }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            // The summary shows the configured value, which may be lower than the 5 seconds
            // actually used.
            return new ExtendedRichDescription(
                new RichDescription("Restart current server"),
                new RichDescription("after ", new Hilite(config["GracePeriodSeconds"]), " seconds")
            );
        }
    }
}
