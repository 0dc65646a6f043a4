/*
 * On each heartbeat, checks whether this node is primary and starts or stops every task runner
 * marked primary-only when that role changes. The field isPrimary remembers the role seen at the
 * last tick. Each run ends by reassigning stale jobs, whatever the role.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Otter.ClusterManagement;
using Privobex.Otter.Data;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Failover Detection")]
    [Description("When running in a High Availability configuration, detects failover conditions and ensures task runners are running on another server.")]
    internal sealed partial class FailoverDetectionRunner : TaskRunnerWithLoupe
    {
        private bool isPrimary;
        private readonly OtterTaskRunnerManager manager;

        public FailoverDetectionRunner(OtterTaskRunnerManager manager)
        {
            this.manager = manager;
        }

        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(OtterConfig.Service.FailoverHeartbeat);

        /// <summary>
        /// Runs before the first RunAsync, so the cluster node configuration is ready before the
        /// role is checked.
        /// </summary>
        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            ClusterNodeConfiguration.InitializeCurrent();

            return PrivobexLib.CompletedTask;
        }

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            bool isPrimaryNow = await IsPrimaryNowAsync();

            // Four cases: becoming primary starts runners, losing primary stops them, staying
            // primary does nothing, and staying secondary stops any strays.
            if (!this.isPrimary && isPrimaryNow)
            {
                this.LogInformation("This is now the primary server. Starting executers...");
                this.isPrimary = true;
                foreach (var executer in this.manager.TaskRunners)
                {
                    if (executer.ExecuteOnlyWhenPrimary)
                        executer.StartDispatcher();
                }
            }
            else if (this.isPrimary && !isPrimaryNow)
            {
                this.LogInformation("This is no longer the primary server. Stopping executers...");
                this.isPrimary = false;
                foreach (var executer in this.manager.TaskRunners)
                {
                    if (executer.ExecuteOnlyWhenPrimary)
                        await executer.StopDispatcherAsync();
                }
            }
            else if (!this.isPrimary && !isPrimaryNow)
            {
                // On each non-primary tick, any primary-only runner found running is stopped, even
                // though no role change happened.
                foreach (var executer in this.manager.TaskRunners)
                {
                    if (executer?.ExecuteOnlyWhenPrimary == true && executer.IsDispatcherRunning)
                        await executer.StopDispatcherAsync();
                }
            }

            // Runs on every tick, whether or not this node is primary.
            await DB.ClusterNodes_ReassignStaleJobsAsync();
        }
    }
}
