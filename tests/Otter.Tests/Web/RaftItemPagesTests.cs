using System.Net;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// Pages that check their privileges by the kind of raft item they are given: folders of job templates, a
/// role's desired configuration in the visual editor.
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
}
