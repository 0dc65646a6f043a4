/*
 * Supplies the service's task runner manager. Create gives the base manager a fixed set of nine
 * runners. The heartbeat runner, plus the failover detection runner in high availability mode, are
 * created only by StartHeartBeatTaskRunner. StopDispatchersAsync stops these extra runners
 * together with the base set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Otter.Service.TaskRunners;

namespace Privobex.Otter.Service
{
    internal sealed class OtterTaskRunnerManager : Privobex.TaskRunnerManager
    {
        private FailoverDetectionRunner failOverTask;
        private ServiceHeartbeatRunner heartbeatTask;

        public override bool HighAvailabilityMode => OtterConfig.Service.HighAvailabilityMode;

        private OtterTaskRunnerManager(params TaskRunner[] taskRunners)
            : base(taskRunners)
        {
        }

        public static OtterTaskRunnerManager Create()
        {
            return new OtterTaskRunnerManager(
                new ProxyConfigurationRunner(),
                new RecurringJobDispatcherRunner(),
                new RoutineConfigurationRunner(),
                new ServerCheckerRunner(),
                new ExecutionDispatcherRunner(),
                new UpdateCheckerRunner(),
                new InfrastructureSyncRunner(),
                new LogRetentionTaskRunner(),
                new RaftAnalysisRunner()
            );
        }

        public void StartHeartBeatTaskRunner()
        {
            this.heartbeatTask = new ServiceHeartbeatRunner();
            this.heartbeatTask.StartDispatcher();

            // The failover runner receives this manager, and it exists only when high availability
            // mode is on at the time of this call.
            if (OtterConfig.Service.HighAvailabilityMode)
            {
                this.failOverTask = new FailoverDetectionRunner(this);
                this.failOverTask.StartDispatcher();
            }
        }

        public override Task StopDispatchersAsync()
        {
            // A runner that was never created yields null here, and its stop task is left out.
            var failoverTask = (Task)this.failOverTask?.StopDispatcherAsync();
            var heartbeatTask = (Task)this.heartbeatTask?.StopDispatcherAsync();

            var tasks = new List<Task>();

            if (failoverTask != null)
                tasks.Add(failoverTask);
            if (heartbeatTask != null)
                tasks.Add(heartbeatTask);

            tasks.Add(base.StopDispatchersAsync());

            // All stops run at the same time; the combined task finishes when every stop has
            // finished and faults if any of them faults.
            return Task.WhenAll(tasks);
        }
    }
}
