using System.Net;
using Privobex.Otter.Data;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// Shares one WebAppFixture across the collection.
/// </summary>
[Collection(WebAppCollection.Name)]
public class ClientPageTemplateTests
{
    private readonly WebAppFixture app;

    public ClientPageTemplateTests(WebAppFixture app) => this.app = app;

    [Fact]
    public async Task EachKnockoutPageWritesItsEmbeddedTemplate()
    {
        // An execution is created first so the two execution pages have one to show.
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
            // The message names the failing URL.
            Assert.True(status == HttpStatusCode.OK, $"{url} answered {status}");
            // Each page must contain the marker of its embedded template.
            Assert.Contains(template, html);
        }
    }
}
