using System.Text;
using Privobex.Otter.Data;
using Privobex.Otter.Execution;
using Privobex.Otter.Extensions.GeneralExecutions;
using Privobex.Otter.GeneralExecutions;
using Privobex.Otter.Infrastructure;
using Xunit;

namespace Otter.Tests.Core;

[Collection(DatabaseCollection.Name)]
public class ImportInfrastructureExecutionTests
{
    [Fact]
    public async Task ImportedServerJoinsItsRoleAndEnvironment()
    {
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var json = $$"""
            {
              "environments": [ { "name": "env-{{suffix}}" } ],
              "roles": [ { "name": "role-{{suffix}}" } ],
              "servers": [ { "name": "srv-{{suffix}}", "serverType": "local", "drift": "reportOnly", "environments": [ "env-{{suffix}}" ], "roles": [ "role-{{suffix}}" ] } ]
            }
            """;
        var executionId = DB.Executions_CreateExecution(Domains.ExecutionType.General, DateTime.UtcNow, Domains.ExecutionRunState.Executing).Value;
        using var log = ScopedExecutionLog.Create(executionId);

        await new ImportInfrastructureExecution { InfrastructureJson = Encoding.UTF8.GetBytes(json) }.ExecuteAsync(new Context(executionId, log));
        await log.CompleteAllAsync();

        var search = DB.Servers_SearchServers(Server_NamesCsv: "srv-" + suffix);
        var server = Assert.Single(search.Servers_Extended);
        Assert.Equal("role-" + suffix, Assert.Single(search.ServerRoles_Slim, r => search.ServerRoleServers_Slim.Any(s => s.Server_Id == server.Server_Id && s.ServerRole_Id == r.ServerRole_Id)).ServerRole_Name);
        Assert.Equal("env-" + suffix, Assert.Single(search.Environments_Slim, e => search.EnvironmentServers.Any(s => s.Server_Id == server.Server_Id && s.Environment_Id == e.Environment_Id)).Environment_Name);
    }

    [Fact]
    public async Task ExportedPowerShellServerKeepsItsHostName()
    {
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var json = $$"""
            {
              "servers": [ { "name": "ps-{{suffix}}", "serverType": "powershell", "drift": "reportOnly", "hostName": "host-{{suffix}}", "tempPath": "C:\\Temp" } ]
            }
            """;
        var executionId = DB.Executions_CreateExecution(Domains.ExecutionType.General, DateTime.UtcNow, Domains.ExecutionRunState.Executing).Value;
        using var log = ScopedExecutionLog.Create(executionId);

        await new ImportInfrastructureExecution { InfrastructureJson = Encoding.UTF8.GetBytes(json) }.ExecuteAsync(new Context(executionId, log));
        await log.CompleteAllAsync();

        var exported = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());
        Assert.Equal("host-" + suffix, Assert.Single(exported.Servers, s => s.Name == "ps-" + suffix).HostName);
    }

    [Fact]
    public void VariableValueIsUnequalToNullAndToOtherTypes()
    {
        var value = new VariableValueJsonModel { Value = "a" };

        Assert.False(value.Equals((object)null));
        Assert.False(value.Equals((object)"a"));
        Assert.False(VariableValueJsonModel.Equals(null, value));
        Assert.True(VariableValueJsonModel.Equals(null, null));
    }

    private sealed class Context(int executionId, ScopedExecutionLog log) : IGeneralExecutionContext
    {
        public int ExecutionId { get; } = executionId;
        public CancellationToken CancellationToken => CancellationToken.None;
        public ScopedExecutionLog Log { get; } = log;
    }
}
