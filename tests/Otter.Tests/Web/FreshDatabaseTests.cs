using System.Net;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter;
using Privobex.Otter.Data;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// What a database made by the schema scripts holds for the code that reads it: the Default raft,
/// raft item contents, the native API's catalogue, refused role loops, clearable server
/// environments, and jobs that follow their execution.
/// </summary>
[Collection(WebAppCollection.Name)]
public class FreshDatabaseTests(WebAppFixture app)
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own prefix and its rows do
    /// not collide in the shared database.
    /// </summary>
    private readonly string name = "t" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task PagesThatReadTheDefaultRaftAnswer()
    {
        foreach (var path in new[] { "/", "/jobs", "/roles", "/scripts/add" })
            Assert.Equal(HttpStatusCode.OK, (await app.GetAsync(path)).Status);
    }

    [Fact]
    public void DatabaseRaftItemIsReadBackByNameWithItsContent()
    {
        using (var raft = Factory.CreateDefaultRaft())
        {
            raft.WriteRaftItem(RaftItemType.Script, this.name + ".otter", "Log-Information hello;");
            // The item is read through a new raft, so the check sees what was committed and not
            // state held by this instance.
            raft.Commit(null!);
        }

        using (var raft = Factory.CreateDefaultRaft())
            Assert.Equal("Log-Information hello;", raft.GetRaftItem(RaftItemType.Script, this.name + ".otter", null)!.ReadAllText());
    }

    [Fact]
    public async Task NativeApiAndItsReferenceListTheProcedures()
    {
        DB.ApiKeys_CreateOrUpdateApiKey(this.name, null, """<Privobex.Otter.ApiKeys.ApiKey Assembly="Otter.Core"><Properties AllowNativeApi="True" /></Privobex.Otter.ApiKeys.ApiKey>""");

        var (status, json) = await app.GetAsync("/api/json/Servers_GetServers?key=" + this.name);
        // Only the first character is compared, which shows the answer is a JSON array.
        Assert.Equal((HttpStatusCode.OK, "["), (status, json[..1]));
        // A procedure outside the native API's catalogue answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await app.GetAsync("/api/json/Csv_ToIntegers?key=" + this.name)).Status);
        Assert.Contains("Servers_GetServers", (await app.GetAsync("/reference/api")).Html);
    }

    [Fact]
    public async Task RoleDependencyLoopIsRefusedWithThePageMessage()
    {
        var baseId = DB.ServerRoles_CreateOrUpdateServerRole(this.name + "base", null);
        DB.ServerRoles_CreateOrUpdateServerRole(this.name + "db", null, DependsOnServerRoleIds_Csv: baseId.ToString());

        // db already depends on base, so making base depend on db would close a loop.
        var response = await app.PostFormAsync("/roles/edit-dependencies?ServerRoleId=" + baseId, new() { ["dp2~dp0"] = this.name + "db" }, "Save");

        Assert.Contains("would cause a circular dependency", await response.Content.ReadAsStringAsync());
        // The refused save must leave base with no dependencies.
        Assert.Empty(DB.ServerRoles_GetServerRoleDependencies(baseId));
    }

    [Fact]
    public async Task ServerEditedWithNoEnvironmentLosesItsEnvironment()
    {
        var envId = DB.Environments_CreateOrUpdateEnvironment(this.name, null, null);
        var agent = """<Privobex.Otter.Extensions.Agents.Local.LocalAgent Assembly="Otter.Core"><Properties /></Privobex.Otter.Extensions.Agents.Local.LocalAgent>""";
        var serverId = DB.Servers_CreateOrUpdateServer(this.name, "N", null, envId.ToString(), agent, YNIndicator.Yes);

        // An empty environment box must clear the environment, not keep the old one.
        await app.PostFormAsync("/servers/edit/local?ServerId=" + serverId, new() { ["dp2~dp0"] = "" }, "Save");

        Assert.Empty(DB.Servers_GetServer(serverId).Environments_Slim);
    }

    [Fact]
    public void JobFollowsItsExecutionCompletedBeforeItRan()
    {
        // The call returns an execution id. The job is reached through that execution's Job_Id.
        var executionId = DB.Jobs_CreateNonRecurringJob(this.name, "<Job />", null, DateTime.UtcNow);
        DB.Executions_BeginExecution(executionId);

        DB.Executions_CompleteExecution(executionId, null, "E");

        Assert.Equal(Domains.JobStateCode.Completed, DB.Jobs_GetJob(DB.Executions_GetExecution(executionId).Job_Id).JobState_Code);
    }
}
