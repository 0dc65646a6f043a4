using System.Net;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// The script editors' knockout pages find their embedded templates.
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
}
