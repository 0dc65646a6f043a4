/*
 * Shows the whole infrastructure configuration as read-only JSON in a modal and lets the user
 * download the same data as a file. The text in the editor is loaded once, synchronously, when the
 * page is built. The Download button calls a separate ajax method that reloads the data
 * asynchronously when clicked, so the file reflects the database at that moment rather than the
 * text on screen.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.Otter.Data;
using Privobex.Otter.Infrastructure;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Infrastructure;

[ModalPage(Width = 600, Height = 500)]
[PageTitle("Export Infrastructure")]
[CanonicalUrl("/administration/infrastructure/export")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ExportInfrastructurePage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ExportInfrastructurePage>();

    protected override void CreateChildControls()
    {
        var model = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());

        this.MainContent.AhControls(
            new SimpleCodeEditor
            {
                Text = model.ToString(),
                Mode = "json",
                Height = 400,
                ReadOnly = true,
                DarkMode = Privobex.Otter.Users.UserConfig.DarkMode
            },
            new ActionButtonContainer(
                new ButtonLink(Ajax.GetUrl(DownloadInfrastructureAsync), "Download"),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// The ajax endpoint is reached through the URL that Ajax.GetUrl builds, not by loading the
    /// page, so it carries the same permission attribute as the page itself.
    /// </summary>
    [AjaxMethod, SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    private static async Task DownloadInfrastructureAsync(AhHttpContext context)
    {
        // The buffer is disposed in the finally block whether loading, serializing or transmitting
        // fails.
        var buffer = new MemoryStream();

        try
        {
            var infrastructure = await DB.Infrastructure_GetInfrastructureAsync();
            var model = new AllInfrastructureJsonModel(infrastructure);
            model.Write(buffer);
            // Writing leaves the stream positioned at its end, so it is rewound here; without this
            // the transmitted file would be empty.
            buffer.Position = 0;

            await context.Response.TransmitStreamAsync(buffer, "OtterInfrastructure.json", "application/json");
        }
        finally
        {
            buffer?.Dispose();
        }
    }
}
