/*
 * Renders a modal admin page that turns PostgreSQL statement logging on or off and offers the
 * collected log files as a zip download. The page picks one of three layouts from the current
 * server state: logging already on, logging unavailable because the collector is off on an
 * external server, or logging ready to enable. The enable and disable buttons call
 * DatabaseMan.ConfigurePostgresLogging and then close the modal. The download button points at an
 * Ajax method that zips the embedded database's log folder into a temporary stream and sends it to
 * the browser.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Embedded;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Database;

[ModalPage]
[PageTitle("Configure Database Logging")]
[CanonicalUrl("/administration/database/logging")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ConfigureDatabaseLoggingPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureDatabaseLoggingPage>();

    /// <summary>
    /// The branches are checked in order, so an enabled state wins even when the collector check
    /// would fail; only one info box and button row is added per render.
    /// </summary>
    protected override void CreateChildControls()
    {
        if (DatabaseMan.IsPostgresLoggingEnabled())
        {
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, new P("Database logging is currently enabled.")),
                new ActionButtonContainer(
                    new PostBackButtonLink("Disable Logging", () =>
                    {
                        // The change is applied inside the postback handler, so it runs only when
                        // the button is clicked, not when the page renders.
                        DatabaseMan.ConfigurePostgresLogging(enabled: false);
                        this.CloseModalWindow(true);
                    }),
                    new ButtonLink(Ajax.GetUrl(DownloadLogsAsync), "Download Logs"),
                    new CloseModalButtonLink()
                )
            );
        }
        else if (!DatabaseMan.IsPostgresLoggingCollectorEnabled() && !SharedConfig.EmbeddedDatabaseEnabled)
        {
            // This branch is reached only for an external server whose logging_collector is off.
            // It offers just a close button, because enabling logging there would first need a
            // database restart.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P(
                        "Before database logging can be enabled, you must enable the logging_collector in your PostgreSQL configuration. This is \n" +
                        "typically done by adding \"logging_collector = on\" to your postgresql.conf file and restarting the database. Once this is enabled, you can then enable and disable \n" +
                        "logging here as needed without further database restarts."
                    )
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
        else
        {
            // This branch is reached when the collector is on, or when the embedded database is in
            // use. The collector check is skipped for the embedded database.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P(
                        "Database logging is resource intensive and can consume a large amount of disk space very quickly. You should only \n" +
                        "enable it for short periods to diagnose specific problems or as directed by Privobex support."
                    )
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Enable Logging", () =>
                    {
                        DatabaseMan.ConfigurePostgresLogging(enabled: true);
                        this.CloseModalWindow(true);
                    })
                    {
                        // The green color marks enabling as the main action, in contrast with the
                        // plain disable button in the first branch.
                        Color = ButtonColor.Green
                    },
                    new ButtonLink(Ajax.GetUrl(DownloadLogsAsync), "Download Logs"),
                    new CloseModalButtonLink()
                )
            );
        }
    }

    /// <summary>
    /// Both the enabled and ready layouts link to this handler. It always reads the embedded
    /// database's data directory, whichever database is configured.
    /// </summary>
    [AjaxMethod]
    private static async Task DownloadLogsAsync(AhHttpContext context)
    {
        using var temp = new TemporaryStream();
        // leaveOpen keeps the temporary stream alive after the archive is disposed. Disposing the
        // archive at the end of this block writes the zip's central directory, so the data is
        // complete before it is sent.
        using (var archive = new ZipArchive(temp, ZipArchiveMode.Create, leaveOpen: true))
        {
            var logsFolderPath = Path.Combine(EmbeddedDatabaseMan.DataDirectory, "log");
            // If the log folder does not exist, the archive is closed with no entries and an empty
            // but valid zip is sent.
            if (Directory.Exists(logsFolderPath))
            {
                // EnumerateFiles lists only the folder's top level, so files in subfolders are not
                // added.
                foreach (var file in Directory.EnumerateFiles(logsFolderPath))
                {
                    // FileShare.ReadWrite lets the file be opened while the database server still
                    // has it open for writing.
                    using (var inputStream = new FileStream(
                        file,
                        new FileStreamOptions
                        {
                            Access = FileAccess.Read,
                            Mode = FileMode.Open,
                            Share = FileShare.ReadWrite
                        }))
                    using (var entryStream = archive.CreateEntry(Path.GetFileName(file)).Open())
                    {
                        inputStream.CopyTo(entryStream);
                    }
                }
            }
        }

        // Writing the archive leaves the position at the end of the stream, so it is rewound or
        // nothing would be transmitted.
        temp.Position = 0;
        await context.Response.TransmitStreamAsync(temp, "proget_embedded_db_logs.zip", "application/zip");
    }
}
