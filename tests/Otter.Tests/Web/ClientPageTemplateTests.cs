using System.Net;
using System.Text.RegularExpressions;
using Privobex.Otter.Data;
using Xunit;

namespace Otter.Tests.Web;

[Collection(WebAppCollection.Name)]
public class ClientPageTemplateTests
{
    private readonly WebAppFixture app;

    public ClientPageTemplateTests(WebAppFixture app) => this.app = app;

    [Fact]
    public async Task EachKnockoutPageWritesItsEmbeddedTemplate()
    {
        var executionId = await DB.Executions_CreateExecutionAsync("G", DateTime.UtcNow, "P", "Test");
        (string Url, string Template)[] pages =
        [
            ("/administration/all-settings", "class=\"advanced-settings\""),
            ("/administration/service-status", "class=\"service-monitor\""),
            ("/administration/high-availability/configure?HighAvailability=Y", "class=\"change-availability\""),
            ("/administration/extensions/install/status", "class=\"install-extensions-status\""),
            ("/variables/edit", "class=\"create-or-edit-variable\""),
            ("/scripts/upload-scripts", "id=\"qq-template-otter\""),
            ("/executions/execution-details?ExecutionId=" + executionId, "class=\"execution-details\""),
            ("/executions/execution-in-progress?ExecutionId=" + executionId, "class=\"execution-in-progress\"")
        ];

        foreach (var (url, template) in pages)
        {
            var (status, html) = await this.app.GetAsync(url);
            Assert.True(status == HttpStatusCode.OK, $"{url} answered {status}");
            Assert.Contains(template, html);
        }
    }

    [Fact]
    public async Task AnAdvancedSettingChangedThroughThePagesAjaxMethodIsSaved()
    {
        var (_, html) = await this.app.GetAsync("/administration/all-settings");
        var changeUrl = Regex.Match(html, "\"Item2\":\"([^\"]+)\"").Groups[1].Value;

        using var response = await this.app.Client.PostAsync(changeUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["name"] = "Agents.PowerShellScanTimeout",
            ["newValue"] = "\"321\""
        }));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        (_, html) = await this.app.GetAsync("/administration/all-settings");
        Assert.Matches("\"Name\":\"Agents.PowerShellScanTimeout\"[^}]*\"Value\":321", html);
    }
}
