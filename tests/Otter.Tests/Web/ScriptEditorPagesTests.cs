using System.Net;
using System.Text.RegularExpressions;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter;
using Privobex.Otter.Rafts;
using Privobex.Security;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// The script editors' knockout pages find their embedded templates; the editor's save changes nothing for a user
/// who sees it read-only, and the visual editor's save changes nothing for a user who cannot open it.
/// </summary>
[Collection(WebAppCollection.Name)]
public class ScriptEditorPagesTests(WebAppFixture app)
{
    [Fact]
    public async Task KnockoutPagesOfAScriptAnswerWithTheirTemplates()
    {
        var name = "t" + Guid.NewGuid().ToString("N")[..8] + ".otter";
        using (var raft = Factory.CreateDefaultRaft())
        {
            raft.WriteRaftItem(RaftItemType.Script, name, "Log-Information hello;");
            raft.Commit(null!);
        }

        foreach (var (path, template) in new[] { ("/scripts/edit", "edit-script-page"), ("/scripts/commit", "commit-script-page"), ("/osve", "osve-page") })
        {
            var (status, html) = await app.GetAsync(path + "?ScriptId=Default::Script::" + name);
            Assert.Equal((HttpStatusCode.OK, true), (status, html.Contains("class=\"" + template + "\"")));
        }
    }

    [Fact]
    public async Task ScriptShownReadOnlyIsNotCommittedThroughTheEditorsSave()
    {
        var name = "t" + Guid.NewGuid().ToString("N")[..8] + ".otter";
        RaftItems.WriteItem(RaftItemType.Script, name, "Log-Information hello;");
        using var client = await app.SignInAsNewUserAsync(OtterSecuredTask.Jobs_Manage);

        var (_, html) = await app.GetAsync("/scripts/edit?ScriptId=Default::Script::" + name, client);
        Assert.Contains("\"ReadOnly\":true", html);
        using var save = await client.PostAsync(Regex.Match(html, "\"SaveUrl\":\"([^\"]+)\"").Groups[1].Value + "?scriptId=Default::Script::" + name + "&commit=true", new StringContent("Log-Information changed;"));

        using var raft = Factory.CreateDefaultRaft();
        Assert.Equal("Log-Information hello;", raft.GetRaftItem(RaftItemType.Script, name)?.ReadAllText());
    }

    [Fact]
    public async Task ScriptIsNotCommittedThroughTheVisualEditorsSaveByAUserWhoCannotOpenTheEditor()
    {
        var name = "t" + Guid.NewGuid().ToString("N")[..8] + ".otter";
        RaftItems.WriteItem(RaftItemType.Script, name, "Log-Information hello;");
        using var client = await app.SignInAsNewUserAsync(OtterSecuredTask.Servers_View);

        using var save = await client.PostAsync("/osve/save-script", new StringContent("{\"ScriptId\":\"Default::Script::" + name + "\",\"Commit\":true,\"Script\":{\"Statements\":[]}}"));

        using var raft = Factory.CreateDefaultRaft();
        Assert.Equal("Log-Information hello;", raft.GetRaftItem(RaftItemType.Script, name)?.ReadAllText());
    }
}
