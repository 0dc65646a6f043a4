using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter;
using Privobex.Otter.Rafts;
using Privobex.Security;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// Pages that check their privileges by the kind of raft item they are given: folders of job templates, a
/// role's desired configuration in the visual editor, and the editor link that leads there or serves a raft file; and
/// the scripts list and its folders.
/// </summary>
[Collection(WebAppCollection.Name)]
public class RaftItemPagesTests(WebAppFixture app)
{
    private readonly string name = "t" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task JobTemplateFolderCreatedFromTheJobsListIsListed()
    {
        await app.PostFormAsync("/rafts/create-folder?ItemType=JobTemplate", new() { ["dp2~dp0"] = this.name, ["dp3~dp0"] = "nightly" }, "Create Folder");

        Assert.Contains(this.name + "</a><div class=\"description\">nightly</div>", (await app.GetAsync("/jobs")).Html);
    }

    [Fact]
    public async Task RoleConfigurationLinkOpensTheVisualEditor()
    {
        using var link = await app.Client.GetAsync("/scripts/edit-script?RaftId=1&PlanType=RoleConfigurationScript&PlanName=" + this.name);

        var (status, html) = await app.GetAsync(link.Headers.Location!.OriginalString);
        Assert.Equal((HttpStatusCode.OK, true), (status, html.Contains("class=\"osve-page\"")));
    }

    [Fact]
    public async Task RoleConfigurationLinkCreatesNoConfigurationForAUserWhoCannotEditIt()
    {
        using var client = await app.SignInAsNewUserAsync(OtterSecuredTask.Servers_View);

        using var link = await client.GetAsync("/scripts/edit-script?RaftId=1&PlanType=RoleConfigurationScript&PlanName=" + this.name);

        using var raft = Factory.CreateDefaultRaft();
        Assert.Equal((HttpStatusCode.Forbidden, false), (link.StatusCode, raft.GetRaftItem(RaftItemType.Role, this.name) != null));
    }

    [Fact]
    public async Task RaftFileIsNotServedByTheEditorLinkToAUserWhoCannotViewScripts()
    {
        RaftItems.WriteItem(RaftItemType.File, this.name + ".txt", "bytes");
        using var client = await app.SignInAsNewUserAsync(OtterSecuredTask.Servers_View);

        var (status, html) = await app.GetAsync("/scripts/edit-script?RaftId=1&PlanType=File&PlanName=" + this.name + ".txt", client);

        Assert.Equal((HttpStatusCode.Forbidden, false), (status, html == "bytes"));
    }

    [Fact]
    public async Task DeleteFolderLeavesItemsWhoseNamesOnlyStartLikeIt()
    {
        using (var raft = Factory.CreateDefaultRaft())
        {
            raft.WriteRaftItem(RaftItemType.Script, this.name + "/in.otter", "");
            raft.WriteRaftItem(RaftItemType.Script, this.name + "2.otter", "");
            raft.Commit(null!);
        }

        await app.PostFormAsync("/rafts/delete-folder?ItemType=Script&RaftId=1&Path=" + this.name, [], "Delete Folder");

        using (var raft = Factory.CreateDefaultRaft())
            Assert.Equal((false, true), (raft.GetRaftItem(RaftItemType.Script, this.name + "/in.otter") != null, raft.GetRaftItem(RaftItemType.Script, this.name + "2.otter") != null));
    }

    [Fact]
    public async Task RenameToAnotherScriptsNameWithoutItsExtensionIsRefused()
    {
        using (var raft = Factory.CreateDefaultRaft())
        {
            raft.WriteRaftItem(RaftItemType.Script, this.name + "a.otter", "one");
            raft.WriteRaftItem(RaftItemType.Script, this.name + "b.otter", "two");
            raft.Commit(null!);
        }

        using var rename = await app.PostFormAsync("/scripts/rename?ScriptId=Default::Script::" + this.name + "a.otter", new() { ["dp0~dp0~dp2~dp0"] = this.name + "b" }, "Rename Script");

        Assert.Contains("A Script with that name already exists.", await rename.Content.ReadAsStringAsync());
        using (var raft = Factory.CreateDefaultRaft())
            Assert.Equal((true, "two"), (raft.GetRaftItem(RaftItemType.Script, this.name + "a.otter") != null, raft.GetRaftItem(RaftItemType.Script, this.name + "b.otter")?.ReadAllText()));
    }

    [Fact]
    public async Task TextFileCreatedOnScriptsIsListed()
    {
        await app.PostFormAsync("/scripts/create", new() { ["dp0~dp0"] = "TextFile", ["dp3~dp0"] = this.name + ".txt" }, "Create a Blank Script");

        Assert.Matches(">" + this.name + @"\.txt</a></td><td><span><span class=""script-icon file""></span>Text template<", await this.ScriptRowsAsync());
    }

    [Fact]
    public async Task RaftFileWithPlusAmpersandAndHashDownloadsFromTheScriptsList()
    {
        var fileName = this.name + "+&#.txt";
        using (var raft = Factory.CreateDefaultRaft())
        {
            raft.WriteRaftItem(RaftItemType.File, fileName, "bytes");
            raft.Commit(null!);
        }

        var href = Regex.Match(await this.ScriptRowsAsync(), "href=\"([^\"]+)\"[^>]*>" + Regex.Escape(WebUtility.HtmlEncode(fileName)) + "<").Groups[1].Value;
        Assert.Equal((HttpStatusCode.OK, "bytes"), await app.GetAsync(WebUtility.HtmlDecode(href)));
    }

    [Fact]
    public async Task LoadingTheScriptsListRowsLeavesNoTransactionOpen()
    {
        for (var i = 0; i < 3; i++)
            await this.ScriptRowsAsync();

        using var connection = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand("SELECT count(*) FROM pg_stat_activity WHERE datname = current_database() AND state = 'idle in transaction'", connection);
        Assert.Equal(0L, command.ExecuteScalar());
    }

    /// <summary>
    /// The rows of the scripts list, as its table asks for them.
    /// </summary>
    private async Task<string> ScriptRowsAsync()
    {
        var (_, html) = await app.GetAsync("/scripts");
        using var request = new HttpRequestMessage(HttpMethod.Post, "/scripts") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["ah-callback-argument"] = """{"skip":0,"take":null,"orderBy":null,"descending":false}""" }) };
        request.Headers.Add("ah-callback", Regex.Match(html, @"AhTable\.Init\('([^']+)'").Groups[1].Value);
        request.Headers.Add("ah-callback-event", "ahTable");
        using var response = await app.Client.SendAsync(request);
        return string.Concat(JsonSerializer.Deserialize<string[]>(await response.Content.ReadAsStringAsync())!);
    }
}
