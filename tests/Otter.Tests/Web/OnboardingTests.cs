using System.Net;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter;
using Privobex.Otter.Data;
using Xunit;

namespace Otter.Tests.Web;

[Collection(WebAppCollection.Name)]
public class OnboardingTests(WebAppFixture app)
{
    [Fact]
    public async Task AddScriptPageCreatesTheDemoScriptsFromTheEmbeddedFiles()
    {
        Assert.Equal(HttpStatusCode.OK, (await app.PostFormAsync("/scripts/add", [], "Create Demo PowerShell Script")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await app.PostFormAsync("/scripts/add", [], "Create Demo OtterScript")).StatusCode);

        using var raft = Factory.CreateDefaultRaft();
        Assert.Contains(".PARAMETER YourName", raft.GetRaftItem(RaftItemType.Script, "PowerShellDemo.ps1", null)!.ReadAllText());
        var otterScript = Compiler.Compile(new StringReader(raft.GetRaftItem(RaftItemType.Script, "OtterScriptDemo.otter", null)!.ReadAllText()));
        Assert.Empty(otterScript.Errors);
        Assert.Contains("Run Demo PowerShell With Ad-hoc Job</h2>", (await app.GetAsync("/")).Html);
    }

    [Fact]
    public async Task DemoInfrastructureAndTheSecurePortsRoleWithItsConfigurationAreCreated()
    {
        var response = await app.PostFormAsync("/servers", [], "Create Demo Infrastructure");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(["Integration", "Production", "Testing"], DB.Environments_GetEnvironments().Select(e => e.Environment_Name).Where(n => n is "Integration" or "Production" or "Testing"));
        Assert.Equal(6, DB.Servers_GetServersSlim().Count(s => s.Server_Name.StartsWith("Demo")));

        Assert.Equal(HttpStatusCode.Redirect, (await app.PostFormAsync("/roles", [], "Create Demo Role")).StatusCode);
        var role = (await app.GetAsync("/roles/role?ServerRoleName=demo-secure-ports")).Html;
        Assert.Contains("Configuration has not been collected for all servers to this role.", role);
    }

    [Fact]
    public async Task JobTemplatePageOffersAScriptMadeOnTheCreateScriptPage()
    {
        await app.PostFormAsync("/scripts/create", new() { ["dp0~dp0"] = ".otter", ["dp3~dp0"] = "template-me" }, "Create a Blank Script");

        Assert.Contains("value=\"Default::Script::template-me.otter\"", (await app.GetAsync("/jobs/templates/create")).Html);
    }

    [Fact]
    public async Task DemoPageRecreatesAnExistingDemoRole()
    {
        const string recreate = "/0x44/Otter.WebApplication/Privobex.Otter.WebApplication.Pages.Onboarding.OnboardingOverviewPage/CreateProfitCalcAppRoleAsync";

        Assert.Equal(HttpStatusCode.OK, (await app.GetAsync(recreate)).Status);
        Assert.Equal(HttpStatusCode.OK, (await app.GetAsync(recreate)).Status);
        Assert.Single(DB.ServerRoles_GetServerRoles(), r => r.ServerRole_Name == "demo-profitcalc-app");
    }
}
