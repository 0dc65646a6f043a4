/*
 * Renders the script list page, which lists items from one raft or from all rafts, filtered by
 * raft and by script type, in a table where each row links to an editor, a download, a version
 * history, a job launcher or a delete page. CreateChildControlsAsync loads the rafts and temporary
 * files once. It builds the two filter selects from the query arguments and hands RaftItemsUtil a
 * loader callback and a row builder. It then registers SimpleFilters so that changing a select
 * re-renders only the button bar and the table. Binary file rows link to the DownloadAsset Ajax
 * method, which streams the item back as an attachment.
 */
using System.Security;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Data;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Rafts;
using Privobex.Otter.WebApplication.Pages.Variables;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Scripts;

/// <summary>
/// Viewing needs the Assets_View task; managing actions inside the page are gated separately by
/// Assets_Manage.
/// </summary>
[PageTitle("Scripts")]
[CanonicalUrl("/scripts")]
[SecuredTaskRequired(OtterSecuredTask.Assets_View)]
internal sealed class ListScriptsPage : OtterSimplePage
{
    /// <summary>
    /// Folder path within the raft; it is passed to the table builder and to the folder buttons,
    /// and a null value is sent to the folder pages as "/".
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Path { get; set; }
    /// <summary>
    /// When this argument is absent or not Valid, the page lists items across all rafts and the
    /// raft select shows "All".
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }

    /// <summary>
    /// Holds the type select's value: a language file extension, "other" for binary files and text
    /// templates, or empty for every script type.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Type { get; set; }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListScriptsPage>();

    /// <summary>
    /// Handed to the table as its URL builder; it carries only Path and RaftId, so the Type filter
    /// is not part of the URLs it produces.
    /// </summary>
    private static string BuildUrl(string? path, RaftId raftId) => BuildUrlBase<ListScriptsPage>(Arg(nameof(Path), path), Arg(nameof(RaftId), raftId));

    protected override async Task CreateChildControlsAsync()
    {
        // Controls the visibility of the Add Script button and of every row's delete button.
        var canManageScripts = UserContext.Current.CanPerformTask(new(OtterSecuredTask.Assets_Manage));
        var canCreateJobs = true;
        // Loaded once and reused by every row to decide whether that row shows the draft marker.
        var temporaryFiles = DB.TemporaryFiles_GetFiles();
        var rafts = await DB.Rafts_GetRaftsAsync();
        // With no rafts nothing can be listed, so the page shows only an error pointing to the
        // raft management page and stops.
        if (rafts.Count == 0)
        {
            this.MainContent.AhAdd(
                new Banner(this.Title),
                new ContentContainer(
                    InfoBox.Error(
                        new SimpleHtml.B("No rafts are configured."),
                        new SimpleHtml.P("Please go to the ", new SimpleHtml.A(ListRaftsPage.BuildUrl(), "Manage Rafts"), " page to configure a raft.")
                    )
                )
            );
            return;
        }

        // Option values are raft ids as strings, and "All" carries an empty value; "All" is
        // preselected only when no valid RaftId came in.
        var raftFilter = new Select(
            new Option("All", string.Empty, !this.RaftId.Valid),
            rafts.Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString(), r.Raft_Id == this.RaftId.Id))
        )
        {
            IsIdRequired = true
        };

        // Builds one option per registered script language, with its file extension as the value,
        // plus "other" for binary files; the current Type argument picks the selected option.
        var typeFilter = new Select(
            new Option("All", string.Empty),
            ExtensionsManager.GetScriptLanguages().Select(l => new Option(l.LanguageName, l.FileExtension)),
            new Option("Binary files", "other")
        )
        {
            IsIdRequired = true,
            SelectedValue = this.Type
        };

        var tblRaftItems = RaftItemsUtil.CreateRaftItemsTable2(
            "scripts",
            this.Path,
            this.RaftId,
            () =>
            {
                // The loader runs in the table's later row callback, so it opens the item source
                // itself and disposes it once the items are read.
                using var raftItems = new RaftItemSource();
                // Both branches apply the same type rules; the only difference is GetItems for a
                // single raft versus GetAllItems across every raft.
                if (this.RaftId.Valid)
                {
                    if (string.IsNullOrEmpty(this.Type))
                        return raftItems.GetItems(this.RaftId, RaftItemType.Script, RaftItemsUtil.AdditionalScriptTypes).ToList();
                    if (this.Type == "other")
                        return raftItems.GetItems(this.RaftId, RaftItemType.File, RaftItemType.TextTemplate).ToList();
                    else
                    {
                        IEnumerable<RaftItemLoadResults> items;
                        // The ".otter" value also loads the legacy orchestration and module item
                        // types alongside ordinary scripts.
                        if (this.Type == ".otter")
                            items = raftItems.GetItems(this.RaftId, RaftItemType.Script, RaftItemType.LegacyOrchestration, RaftItemType.LegacyModule);
                        else
                            items = raftItems.GetItems(this.RaftId, RaftItemType.Script);

                        // Only Script items are filtered by name suffix, so the legacy items
                        // always pass. With Type ".ps1", "a.ps1" is kept and "b.py" is dropped.
                        return [.. items.Where(i => i.RaftItemId.ItemType != RaftItemType.Script || i.Name.EndsWith(this.Type))];
                    }
                }

                if (string.IsNullOrEmpty(this.Type))
                    return raftItems.GetAllItems(RaftItemType.Script, RaftItemsUtil.AdditionalScriptTypes).ToList();
                if (this.Type == "other")
                    return raftItems.GetAllItems(RaftItemType.File, RaftItemType.TextTemplate).ToList();
                else
                {
                    IEnumerable<RaftItemLoadResults> items;
                    if (this.Type == ".otter")
                        items = raftItems.GetAllItems(RaftItemType.Script, RaftItemType.LegacyOrchestration, RaftItemType.LegacyModule);
                    else
                        items = raftItems.GetAllItems(RaftItemType.Script);

                    return [.. items.Where(i => i.RaftItemId.ItemType != RaftItemType.Script || i.Name.EndsWith(this.Type))];
                }
            },
            new(
                new AhTableHeaderCell("Name") { OrderByKey = "name" },
                "Type",
                new AhTableHeaderCell("Last Modified") { OrderByKey = "modified" },
                " "
            ),
            BuildUrl,
            (script, basePath, tblRaftItems) =>
            {
                // Items in the default raft show a bare name, and items in any other raft get a
                // "RaftName::" prefix. The name is sliced past the base path, so with basePath
                // "tools/" (length 6), "tools/a.ps1" gives "a.ps1".
                var raftPrefix = script.RaftItemId.RaftId.IsDefault ? "" : script.RaftItemId.RaftId.Name + "::";
                var name = raftPrefix + script.ItemName[basePath.Length..];
                // Shown only when a temporary file's name equals this item's id string, which
                // marks an unsaved draft.
                var draftMarker = new SimpleHtml.Span("🖉 ")
                {
                    Visible = temporaryFiles.Any(f => script.RaftItemId.ToString() == f.File_Name),
                    Title = "Draft in Progress"
                };

                ISimpleControl nameLink;
                ISimpleControl typeDisplay;
                // Starts from canCreateJobs; text templates and binary files switch it off because
                // they cannot be run as a job.
                bool showJobIcon = canCreateJobs;

                if (script.RaftItemId.ItemType == RaftItemType.TextTemplate)
                {
                    nameLink = new PopupHyperlink(ScriptEditorHandler.BuildUrl(script.RaftItemId), name);
                    typeDisplay = new SimpleHtml.Span(new SimpleHtml.Span() { Classes = { "script-icon", "file" } }, "Text template");
                    showJobIcon = false;
                }
                else if (script.RaftItemId.ItemType == RaftItemType.File)
                {
                    // Binary files are downloaded through the DownloadAsset Ajax method rather
                    // than opened in the script editor, passing the escaped item id as the "id"
                    // query argument.
                    nameLink = new SimpleHtml.A(Ajax.GetUrl(DownloadAsset) + "?id=" + Uri.EscapeDataString(script.RaftItemId.ToString()), name) { Target = "_blank" };
                    typeDisplay = new SimpleHtml.Span(new SimpleHtml.Span() { Classes = { "script-icon", "file" } }, "Binary file");
                    showJobIcon = false;
                }
                else if (script.RaftItemId.ItemType == RaftItemType.LegacyModule)
                {
                    nameLink = new PopupHyperlink(ScriptEditorHandler.BuildUrl(script.RaftItemId), name);
                    typeDisplay = new SimpleHtml.Span(new SimpleHtml.Span() { Classes = { "script-icon", "otterscript" } }, "Legacy OtterScript (Module)");
                }
                else if (script.RaftItemId.ItemType == RaftItemType.LegacyOrchestration)
                {
                    nameLink = new PopupHyperlink(ScriptEditorHandler.BuildUrl(script.RaftItemId), name);
                    typeDisplay = new SimpleHtml.Span(new SimpleHtml.Span() { Classes = { "script-icon", "otterscript" } }, "Legacy OtterScript (Orchestration)");
                }
                else
                {
                    // Ordinary scripts are resolved to a registered language. With no match, the
                    // name appears as an error block with no link, so the item cannot be opened.
                    var info = Scripting.GetLanguageInfo(script.RaftItemId);
                    if (info == null)
                    {
                        typeDisplay = new SimpleHtml.Span("Unknown");
                        nameLink = new InfoBlock(name)
                        {
                            BlockType = InfoBlockType.Error,
                            Attributes = { { "title", "Unknown script type" } }
                        };
                    }
                    else
                    {
                        typeDisplay = TypeIcon(info);
                        nameLink = new PopupHyperlink(ScriptEditorHandler.BuildUrl(script.RaftItemId), name);
                    }
                }

                // The last-modified cell links to the version history only when the item supports
                // versioning. The delete button refreshes the table when its dialog closes.
                return new AhTableRow
                {
                    new AhTableCell(draftMarker, nameLink),
                    typeDisplay,
                    script.SupportsVersioning
                        ? new SimpleHtml.A(ListRaftItemVersionsPage.BuildUrl(script.RaftItemId, ListRaftItemVersionsViewSource.Scripting), WUtil.FormatFriendlyUserActionTime(script.ModifiedByUser, script.LastWriteTime.UtcDateTime))
                        : WUtil.FormatFriendlyUserActionTime(script.ModifiedByUser, script.LastWriteTime.UtcDateTime),
                    new ActionButtonContainer(
                        new ModalHyperLink(SelectScriptJobTypePage.BuildUrl(script.RaftItemId), "")
                        {
                            Visible = showJobIcon,
                            Class = "icon run",
                            Title = "Create ad-hoc job to execute this script..."
                        },
                        new SmallDeleteButton(null)
                        {
                            Href = DeleteScriptPage.BuildUrl(script.RaftItemId),
                            Visible = canManageScripts,
                            UpdateOnClose = tblRaftItems
                        }
                    )
                };

                // Shows the language's icon as a CSS background image served by ScriptIconHandler
                // for the file extension; without an icon, only the language name is shown.
                static ISimpleControl TypeIcon(ScriptLanguageInfo l)
                {
                    if (l.Icon == null)
                        return new SimpleHtml.Span(l.LanguageName);

                    return new SimpleHtml.Span(
                        new SimpleHtml.Span
                        {
                            Classes = { "script-icon" },
                            Style = "background-image: url('" + ScriptIconHandler.BuildUrl(l.FileExtension) + "')"
                        },
                        l.LanguageName
                    );
                }
            }
        );

        // This bar is one of the two controls re-rendered when a filter changes, so its links
        // follow the current Path and RaftId.
        var buttons = new MultiButtonLink
        (
            new ModalHyperLink(AddScriptPage.BuildUrl(this.Path, this.RaftId), "Add Script")
            {
                Visible = canManageScripts || canManageScripts
            },
            new ModalHyperLink(EditRaftFolderPage.BuildUrl(RaftItemType.Script, this.Path ?? "/", this.RaftId.Valid ? this.RaftId : RaftId.DefaultRaftId), "Edit Folder")
            {
                Visible = !string.IsNullOrEmpty(this.Path)
            },
            new ModalHyperLink(CreateRaftFolderPage.BuildUrl(RaftItemType.Script, this.Path, this.RaftId), "Create Folder"),
            new ModalHyperLink(DeleteRaftFolderPage.BuildUrl(RaftItemType.Script, this.Path ?? "/", this.RaftId.Valid ? this.RaftId : RaftId.DefaultRaftId), "Delete Folder")
            {
                Visible = !string.IsNullOrEmpty(this.Path)
            }
        );

        // The raft section is hidden when only one raft exists, since there is nothing to choose
        // between.
        this.MainContent.AhAdd(
            new Banner(
                this.Title,
                new BannerSection("Raft:", raftFilter) { Visible = rafts.Count > 1 },
                new BannerSection("Type:", typeFilter)
            ),
            new ContentContainer(
                new OnboardingUtil(this).CreateOnboardingControls(),
                new ActionButtonContainer(buttons),
                new BorderBox(tblRaftItems)
            )
        );

        // The raft filter is registered only when its select is visible. Each SimpleFilter maps a
        // query argument name to its select and partially re-renders the buttons and the table.
        if (rafts.Count > 1)
        {
            this.HeadContent.Add(
                new SimpleFilter(new PartialRenderDirective(buttons, tblRaftItems))
                {
                    { nameof(RaftId), raftFilter },
                }
            );
        }

        this.HeadContent.Add(
            new SimpleFilter(new PartialRenderDirective(buttons, tblRaftItems))
            {
                { nameof(Type), typeFilter },
            }
        );
    }

    /// <summary>
    /// Reads the raft item id from the "id" query argument and returns 400 for anything other than
    /// a File item and 404 if it does not exist. Otherwise it streams the content as
    /// application/octet-stream under the item's name, with no content length given.
    /// </summary>
    [AjaxMethod]
    private static async Task DownloadAsset(AhHttpContext context)
    {
        var raftItemId = RaftItemId.Parse(context.Request.QueryString["id"]);
        if (raftItemId.ItemType != RaftItemType.File)
            throw new HttpException(400, "Invalid raft item type: this handler only works on File items.");

        var result = await Privobex.Otter.Rafts.RaftItems.GetItemAsync(raftItemId);
        if (!result.Exists)
            throw new HttpException(404, "The specified raft item was not found.");

        // The stream is disposed after the transmit call completes.
        using var stream = result.Item.OpenRead();
        await context.Response.TransmitStreamAsync(stream, raftItemId.ItemName, "application/octet-stream", contentLength: null);
    }

    protected override void AddSideBySideResources()
    {
        // Adds this page's stylesheet, which supplies the script-icon classes used by the type
        // column.
        base.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/scripts/listscriptspage.cs.css"));
    }
}
