/*
 * Checks, on a heartbeat interval taken from configuration, whether this server is currently the
 * primary in a High Availability setup. Each change of role is logged and stored in the isPrimary
 * flag. The runner has no startup delay, runs whether or not this server is primary, and does
 * nothing when High Availability mode is off.
 */
using Privobex.Diagnostics;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Failover Detection")]
[Description("When running in a High Availability configuration, detects failover conditions and ensures task runners are running on another server.")]
internal sealed partial class FailoverDetectionRunner : TaskRunner
{
    /// <summary>
    /// The last observed role. It starts false, so the first run that finds this server primary
    /// logs that transition.
    /// </summary>
    private bool isPrimary;
    private readonly OtterTaskRunnerManager manager;

    public FailoverDetectionRunner(OtterTaskRunnerManager manager)
    {
        this.manager = manager;
    }

    public override TimeSpan TimedInterval => new(0, 0, OtterConfig.Service.FailoverHeartbeat);
    public override TimeSpan StartupDelay => TimeSpan.Zero;
    public override bool ExecuteOnlyWhenPrimary => false;

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        if (!OtterConfig.Service.HighAvailabilityMode)
            return;

        var isPrimaryNow = await IsPrimaryNowAsync();

        if (!this.isPrimary && isPrimaryNow)
        {
            this.LogInformation("This is now the primary server. Starting executers...");
            this.isPrimary = true;
        }
        else if (this.isPrimary && !isPrimaryNow)
        {
            this.LogInformation("This is no longer the primary server. Stopping executers...");
            this.isPrimary = false;
        }
    }
}
