using System.Reflection;
using Privobex.Extensibility.Operations;
using Privobex.Otter.Data;
using Privobex.Otter.Execution.ResourcePools;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Serialization;
using Xunit;

namespace Otter.Tests.Core;

[Collection(DatabaseCollection.Name)]
public class ResourcePoolManagerTests
{
    [Fact]
    public async Task AWaitingExecutionGetsTheServerAnotherReleases()
    {
        var role = "pool-" + Guid.NewGuid().ToString("N")[..8];
        var roleId = DB.ServerRoles_CreateOrUpdateServerRole(role).ToString();
        var agent = Persistence.SerializeToPersistedObjectXml(new LocalAgent());
        // Two servers share the role, so two acquisitions succeed and a third has to wait.
        DB.Servers_CreateOrUpdateServer(role + "-a", Domains.ServerRoutineConfigurationUsage.None, roleId, Agent_Configuration: agent);
        DB.Servers_CreateOrUpdateServer(role + "-b", Domains.ServerRoutineConfigurationUsage.None, roleId, Agent_Configuration: agent);
        var pool = ResourcePoolManager.Instance;

        var first = await pool.AcquireServerAsync(role, ExecutionContext.For(1001));
        var second = await pool.AcquireServerAsync(role, ExecutionContext.For(1002));
        // Not awaited. It must stay pending until a server is released.
        var waiting = pool.AcquireServerAsync(role, ExecutionContext.For(1003));
        Assert.NotEqual(first.Name, second.Name);
        Assert.False(waiting.IsCompleted);

        pool.ReleaseServer(first.Name, role, ExecutionContext.For(1001));
        // The released server goes to the waiting execution. The 10-second limit keeps a failure
        // from hanging the run.
        Assert.Equal(first.Name, (await waiting.WaitAsync(TimeSpan.FromSeconds(10))).Name);

        // Releasing both remaining executions must leave no acquisitions for the role.
        pool.ReleaseAllForExecution(1002);
        pool.ReleaseAllForExecution(1003);
        Assert.Empty(pool.GetAcquisitionsForRole(role));
    }

    /// <summary>
    /// A proxy that answers only ExecutionId and CancellationToken. Any other member throws, so the
    /// test fails if the pool reads more.
    /// </summary>
    public class ExecutionContext : DispatchProxy
    {
        private int executionId;

        public static IOperationExecutionContext For(int executionId)
        {
            var context = DispatchProxy.Create<IOperationExecutionContext, ExecutionContext>();
            ((ExecutionContext)(object)context).executionId = executionId;
            return context;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            "get_ExecutionId" => this.executionId,
            "get_CancellationToken" => CancellationToken.None,
            _ => throw new NotSupportedException(targetMethod?.Name)
        };
    }
}
