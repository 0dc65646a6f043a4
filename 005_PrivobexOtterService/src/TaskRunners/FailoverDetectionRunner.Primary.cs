using Privobex.Data;
using Privobex.Otter.ClusterManagement;
using Privobex.Otter.Data;

namespace Privobex.Otter.Service.TaskRunners;

internal sealed partial class FailoverDetectionRunner
{
    /// <summary>
    /// Checks in this node and asks the database whether it is the primary service node; the manager
    /// runs its primary-only runners by the answer.
    /// </summary>
    private async Task<bool> IsPrimaryNowAsync()
    {
        var isPrimary = await DB.ClusterNodes_CheckPrimaryAsync(ClusterNodeConfiguration.NodeName, "S", OtterConfig.Service.FailoverStaleTimer) == YNIndicator.Yes;
        this.manager.SetPrimary(isPrimary);
        return isPrimary;
    }
}
