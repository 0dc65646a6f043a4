using System.Net;
using Xunit;

namespace Otter.Tests.Web;

[Collection(WebAppCollection.Name)]
public class ThirdPartyResourceTests
{
    private readonly WebAppFixture app;

    public ThirdPartyResourceTests(WebAppFixture app) => this.app = app;

    [Fact]
    public async Task TheStaticHandlerServesEveryThirdPartyFileThePagesName()
    {
        string[] urls =
        [
            "/resources/ace/ace.js",
            "/resources/jQuery/jquery-1.11.3.min.js",
            "/resources/JQuery/jquery-ui-1.11.4/jquery-ui.css",
            "/resources/JQuery/jquery-ui-1.11.4/jquery-ui.min.js",
            "/resources/JQuery/jquery-ui-1.11.4/jquery-ui.structure.css",
            "/resources/JQuery/jquery-ui-1.11.4/jquery-ui.theme.css",
            "/resources/jQuery/jquery.cookie/1.3.1/jquery.cookie.js",
            "/resources/jQuery/jquery.timepicker/1.2.7/jquery.timepicker.css",
            "/resources/jQuery/jquery.timepicker/1.2.7/jquery.timepicker.min.js",
            "/resources/jQuery/select2/select2.css",
            "/resources/jQuery/select2/select2.min.js",
            "/Resources/jstree-3.3.1/jstree.min.js",
            "/Resources/jstree-3.3.1/themes/default/style.min.css",
            "/resources/knockout/knockout-3.3.0.min.js",
            "/Resources/Monaco/vs/editor/editor.main.css",
            "/Resources/Monaco/vs/loader.js",
            "/Resources/PieChart/chart.min.js",
            "/Resources/Scripts/fine-uploader/dnd.js",
            "/Resources/Scripts/fine-uploader/fine-uploader-gallery.css",
            "/Resources/Scripts/fine-uploader/fine-uploader-new.css",
            "/Resources/Scripts/fine-uploader/fine-uploader.core.js",
            "/Resources/Scripts/fine-uploader/fine-uploader.css",
            "/Resources/Scripts/fine-uploader/fine-uploader.js",
            "/Resources/Scripts/fine-uploader/jquery.fine-uploader.js",
            "/Resources/Scripts/fine-uploader/require.js",
            "/resources/scripts/knockout.mapping-2.4.1.js",
            "/Resources/Scripts/marked.js",
        ];
        var failed = new List<string>();
        foreach (var url in urls)
        {
            using var response = await this.app.Client.GetAsync(url);
            var body = await response.Content.ReadAsByteArrayAsync();
            if (response.StatusCode != HttpStatusCode.OK || body.Length < 100)
                failed.Add($"{url}: {(int)response.StatusCode}, {body.Length} bytes");
        }

        Assert.Empty(failed);
    }
}
