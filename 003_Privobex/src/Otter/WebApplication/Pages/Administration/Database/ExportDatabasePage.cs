/*
 * Modal page that warns that an export file is not a backup and offers an Export button. The
 * button's URL points to an Ajax handler that streams the database export straight into the HTTP
 * response as a file download. The export runs inside that single request, and the browser gets
 * the file only when the export finishes.
 */
using System;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Threading.Tasks;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Database;

[ModalPage]
[PageTitle("Export Database")]
[CanonicalUrl("/administration/database/export")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ExportDatabasePage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ExportDatabasePage>();

    /// <summary>
    /// The Export link is built with Ajax.GetUrl, so clicking it calls ExportDatabaseAsync directly
    /// instead of posting back to this page.
    /// </summary>
    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            InfoBox.Warning(
                new SimpleHtml.H2("A Database Export File is Not a Backup"),
                new SimpleHtml.P("A database export file is only intended to migrate this Otter instance to server that's running the exact same version of Otter. See our ", PrivobexDocsLink.BackupAndRestore("Backup & Restore"), " documentation to learn how to properly Backup your instance."),
                new SimpleHtml.P(
                    "Note that exporting may take a substantial amount of time (at least several minutes) and the web UI does not provide any feedback on the \n" +
                    "progress of the export - the file will simply be downloaded to through browser once the export has finished; if you have a large database, \n" +
                    "you may wish to use ",
                    new Element("code", "otter database export --file={export file}"),
                    " from the command line instead."
                )
            ),
            new ActionButtonContainer(
                new ButtonLink(Privobex.Web.Handlers.Ajax.GetUrl(ExportDatabaseAsync), "Export Database"),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Static, with no page state; it uses only the context passed in.
    /// </summary>
    [AjaxMethod]
    private static async Task ExportDatabaseAsync(AhHttpContext context)
    {
        var now = DateTime.UtcNow;
        // The header is appended before anything is written to the output stream, so it reaches
        // the client as a download name. The name is stamped with the UTC date and time as
        // yyyyMMdd_HHmmss.
        context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"OtterDatabaseExport_{now:yyyyMMdd}_{now:HHmmss}.ahdbexp\"");

        // The exporter writes directly to the response stream, and cancelling the request cancels
        // the export through the context token.
        await DatabaseExporter.ExportDatabaseAsync(context.Response.OutputStream, context.CancellationToken);
    }
}
