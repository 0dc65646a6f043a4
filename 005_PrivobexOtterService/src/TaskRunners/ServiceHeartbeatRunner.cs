/*
 * Every five minutes, on every cluster node rather than only the primary, refreshes this service's
 * id in the cluster configuration. It then turns on diagnostics logging when configuration asks
 * for it and logging is not already running.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Otter.ClusterManagement;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Service Heartbeat")]
[Description("Periodically pings the Otter database to verify connectivity.")]
internal sealed class ServiceHeartbeatRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromMinutes(5);
    public override bool ExecuteOnlyWhenPrimary => false;

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        await ClusterNodeConfiguration.GetOrUpdateServiceId();
        if (OtterConfig.Diagnostics.IsLoupeEnabled() && !Loupe.Enabled)
        {
            Loupe.Enable("Otter", "Otter WebApp", typeof(OtterConfig).Assembly.GetName().Version, OtterConfig.Diagnostics.IsLoupeEnabled);
        }
    }
}
