using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;

namespace Privobex.Otter;

#if !Otter
public sealed record OtterContext : IOtterContext
{
    private string? environmentName;
    private int? environmentId;

    public OtterContext()
    {
    }
    public OtterContext(int? environmentId = null, int? serverId = null, int? serverRoleId = null, int? jobId = null)
    {
        this.EnvironmentId = environmentId;
        this.ServerId = serverId;
        this.ServerRoleId = serverRoleId;
        this.JobId = jobId;
    }

    public int? EnvironmentId
    {
        get => this.environmentId;
        init
        {
            if (value != this.environmentId)
            {
                this.environmentId = value;
                this.environmentName = null;
            }
        }
    }
    public string? EnvironmentName => this.EnvironmentId is null ? null : this.environmentName ??= DB.Environments_GetEnvironment(this.EnvironmentId)?.Environment_Name;
    public int? ServerId { get; init; }
    public int? ServerRoleId { get; init; }
    public int? JobId { get; init; }
    int? IOtterContext.ExecutionId => null;
    RaftRepository2? IOtterContext.Raft => null;
}
#endif
