/*
 * Renders a modal admin form for choosing a database export, either uploaded from the browser or
 * given as a path on the server, and exposes two Ajax endpoints for it. The page serializes the
 * endpoint URLs and element IDs into the Import button's script call, so the client script drives
 * the flow. Import checks the chosen source, saves an upload to a temp file and replies with JSON
 * holding the path. Restart reads a path from its query string and passes it to
 * RestartMan.RestartProcessAndBeginImport, so it expects the path Import returned.
 */
using System.IO;
using System.Text.Json;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Microsoft.AspNetCore.Http;
using B = Privobex.Web.Controls.SimpleHtml.B;
using Element = Privobex.Web.Controls.Element;


#nullable disable

namespace Privobex.Otter.WebApplication.Pages.Administration.Database;

[ModalPage]
[PageTitle("Import Database")]
[CanonicalUrl("/administration/database/import")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ImportDatabasePage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportDatabasePage>();

    protected override void CreateChildControls()
    {
        var source = new Select(
            new Option("Upload file", "upload"),
            new Option("File on ProGet server", "file")
        )
        {
            ID = "ddlImportSource",
        };

        var upload = new AhFileUpload { ID = "ctlUpload" };

        var filename = new AhTextInput
        {
            Placeholder = "location of .ahdbexp file",
            ID = "txtFileName",
        };

        // Serialized to JSON as the argument of importDatabase; importButton and errorBlock repeat
        // IDs set on controls below, so renaming either side breaks the script's lookup.
        var importButtonArgs = new
        {
            importUrl = Ajax.GetUrl(Import),
            restartUrl = Ajax.GetUrl(Restart),
            source = source.ID,
            filename = filename.ID,
            file = upload.ID,
            importButton = "btn-import-button",
            errorBlock = "error-block",
        };

        // The upload control and path box are toggled by the select's option values "upload" and
        // "file", which match the values Import tests.
        MainContent.Add(
            InfoBox.Warning(
                new P("Importing will ", new B("completely and permanently"), " overwrite your current database.")
            ),
            InfoBox.Info(
                new P(
                    "You can also import a database export file using ",
                    new Element("code", "proget database import --file={database export file}"),
                    "."
                )
            ),
            new InfoBox(InfoBoxType.Error) { Visible = false },
            new SlimFormField("Source:", source),
            new SlimFormField(
                "Exported database:",
                new Hideable(upload).Add(Hideable.ShowIf(source, "upload")),
                new Hideable(filename).Add(Hideable.ShowIf(source, "file")),
                new Div(new Div(new Div() { ID = "upload-status" }) { ID = "progress" }) { ID = "status", Style = "display:none;" },
                new InfoBlock(InfoBlockType.Error, "") { ID = "error-block", Solid = false, Style = "display:none;" }
            ),
            new ActionButtonContainer(
                new ButtonLink("javascript:ImportDatabasePage.importDatabase(" + JsonSerializer.Serialize(importButtonArgs) + ");", "Import Database") {Color = ButtonColor.Green, ID = "btn-import-button"},
                new CloseModalButtonLink()
            )
        );
    }

    [AjaxMethod]
    public static void Import(AhHttpContext context)
    {
        string filename;

        // Only the exact value "file" picks the server-path branch; any other value, or none, is
        // treated as an upload.
        if (context.Request.Form["uploadType"] == "file")
        {
            filename = context.Request.Form["filename"] ?? string.Empty;

            // The path must be non-blank, absolute and existing, so a relative path such as
            // "exports/db.ahdbexp" is rejected even if it exists relative to the working
            // directory.
            if (string.IsNullOrWhiteSpace(filename) || !Path.IsPathRooted(filename) || !File.Exists(filename))
                throw new HttpException(500, filename + " not found.");
        }
        else
        {
            var uploadedFile = context.NativeContext.Request.Form.Files["file"];

            // Emptiness is checked before the name; the extension test is case-sensitive, so
            // "DB.AHDBEXP" is refused.
            if (uploadedFile is null || uploadedFile.Length == 0)
                throw new HttpException(500, "Backup file is empty.");
            else if (!uploadedFile.FileName.EndsWith(".ahdbexp"))
                throw new HttpException(500, $"{uploadedFile.FileName} is an unsupported file type.  An \".ahdbexp\" file is required.");

            // GetTempFileName already creates an empty file; File.Create truncates and reuses it,
            // and the path ends in ".tmp", not ".ahdbexp".
            filename = Path.GetTempFileName();

            using var fileStream = File.Create(filename);
            uploadedFile.CopyTo(fileStream);
        }

        context.Response.ContentType = "application/json";

        // The writer flushes when disposed at method end, giving a body like
        // {"filename":"C:\\temp\\x.tmp"}.
        using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream);
        jsonWriter.WriteStartObject();
        jsonWriter.WriteString("filename", filename);
        jsonWriter.WriteEndObject();
    }

    [AjaxMethod]
    public static void Restart(AhHttpContext context)
    {
        var filename = context.Request.QueryString["path"];

        // A missing or whitespace-only path stops here, before any restart is attempted.
        if (string.IsNullOrWhiteSpace(filename))
        {
            throw new HttpException(500, "Attempt to import database and restart failed because filename was not set");
        }

        RestartMan.RestartProcessAndBeginImport(filename);
    }

    protected override void AddSideBySideResources()
    {
        IncludeClientResource(new StylesheetResource("/pages/administration/database/importdatabasepage.cs.css"));
        IncludeClientResource(new JavascriptResource("/pages/administration/database/importdatabasepage.cs.js"));
        // The dark-mode stylesheet is added after the base stylesheet, so its rules come later in
        // the page.
        if (IsDarkModeEnabled)
            IncludeClientResource(new StylesheetResource("/pages/administration/database/importdatabasepage.cs.darkmode.css"));
    }
}
