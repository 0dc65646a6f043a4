/*
 * Builds the fixed set of Otter task runners plus a failover detection runner that is given this
 * manager. It also decides whether this node acts as primary: outside high-availability mode it
 * always does, while in that mode it depends on the flag set through SetPrimary.
 */
using Privobex.Otter.Service.TaskRunners;

namespace Privobex.Otter.Service;

internal sealed class OtterTaskRunnerManager : Privobex.TaskRunnerManager
{
    private bool isPrimary = false;

    private bool isHighAvailability = false;
    private OtterTaskRunnerManager(params Privobex.TaskRunner[] taskRunners) : base(taskRunners)
    {
        this.Add(new FailoverDetectionRunner(this));
    }

    public override bool IsPrimary => this.isPrimary || !this.IsHighAvailabilityModeEnabled();

    public void SetPrimary(bool isPrimary)
    {
        this.isPrimary = isPrimary;
    }

    public static OtterTaskRunnerManager Create()
    {
        return new OtterTaskRunnerManager(
            new ServiceHeartbeatRunner(),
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

    private bool IsHighAvailabilityModeEnabled()
    {
        try
        {
            // Caches the last mode read successfully, so a failed configuration read reuses it,
            // starting from false.
            this.isHighAvailability = OtterConfig.Service.HighAvailabilityMode;
            return this.isHighAvailability;
        }
        catch
        {
            return this.isHighAvailability;
        }
    }
}
