/*
 * Background task runner that sets up the current cluster node's configuration once, then every
 * 300 seconds awaits ClusterNodeConfiguration.GetOrUpdateId with the code S.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Otter.ClusterManagement;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Service Heartbeat")]
    [Description("Periodically pings the Otter database to verify connectivity.")]
    internal sealed class ServiceHeartbeatRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(300);
        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Runs before the timed runs so that RunAsync works on an initialized node
            // configuration; the work is synchronous, so a completed task is returned.
            ClusterNodeConfiguration.InitializeCurrent();
            return PrivobexLib.CompletedTask;
        }
        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            await ClusterNodeConfiguration.GetOrUpdateId("S");
        }
    }
}
