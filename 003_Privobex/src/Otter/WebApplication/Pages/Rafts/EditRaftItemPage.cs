/*
 * Implements an admin diagnostics page that shows and edits the raw content of one raft item. The
 * item is identified by the RaftId, ItemType, ItemName and RaftItemId members and the
 * CreateRaftAsync method inherited from RaftItemPage. Rafts that implement ISyncRaft are
 * synchronized before reading. Up to ten versions are loaded when the raft supports versioning,
 * and the first one returned supplies the text area's content. Each listed version links to its
 * own view and may offer a delete button. Saving posts back and writes the text unchanged, while
 * both delete actions run as separate Ajax calls. Those calls repeat the secured-task check,
 * because they are invoked apart from page rendering. Save and item deletion are hidden for
 * read-only rafts.
 */
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using Privobex.Security;
using Privobex.Otter.Rafts;
using Privobex.Web.Controls.Layout;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[CanonicalUrl("/rafts/items/edit")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[PageTitle("Edit Raw Raft Item")]
internal sealed class EditRaftItemPage : RaftItemPage
{
    public static string BuildUrl(RaftItemId raftItemId) => HttpArgumentProvider.BuildUrl<EditRaftItemPage>(Arg(nameof(RaftItemId), raftItemId));

    protected override async Task CreateChildControlsAsync()
    {
        using var raft = await this.CreateRaftAsync();

        // Synchronizing first makes the version list and content read below come from the raft's
        // updated state.
        if (raft is ISyncRaft s)
            await s.SynchronizeAsync();

        // Unversioned rafts get an empty list, so the "Recent Versions" table has no rows and no
        // extra calls are made.
        var versions = raft.SupportsVersioning ? await raft.GetRaftItemVersionsAsync(this.ItemType, this.ItemName).Take(10).ToListAsync() : [];
        // The first returned version serves as the current item; with no versions, the item is
        // fetched directly by type and name.
        var raftItem = versions.FirstOrDefault() ?? await raft.GetRaftItemAsync(this.ItemType, this.ItemName);

        var txtContents = new AhTextArea { Value = raftItem.ReadAllText() };
        // The inline style stretches the editor to the container width minus 20px and fixes its
        // height at 500px.
        txtContents.Attributes["style"] = "width:calc(100% - 20px); height:500px; margin-bottom:15px";

        this.MainContent.Add(
            new OtterBanner($"{raftItem.ItemName} {raftItem.ItemType}")
            {
                { "Administration", AdministrationOverviewPage.BuildUrl() },
                { "Rafts", ListRaftsPage.BuildUrl() },
                { "Items", ListRaftItemsPage.BuildUrl(this.RaftId) }
            },
            new ContentContainer(
                new InfoBox(InfoBoxType.Information, new H2("Caution: Diagnostic Purposes"), new P($"This page allows you to directly edit the raw contents of a raft item, or permanently delete it. You should use the item-specific pages ", "whenever possible: the content you save will not be validated, so it may break things unexpectedly."))
                {
                    Visible = !raft.IsReadOnly
                },
                new InfoBox(InfoBoxType.Information, new H2("Caution: Diagnostic Purposes"), new P("This page allows you to view the raw contents of a raft item. You should use the item-specific pages whenever possible."))
                {
                    Visible = raft.IsReadOnly
                },
                new InfoBox(InfoBoxType.Warning, new H2("Read-only Raft Repository"), new P($"This raft item belongs to a read-only raft repository. "))
                {
                    Visible = raft.IsReadOnly
                },
                new TwoColumnContainer(
                    new TitledContainer(
                        "Item Details",
                        new StyledTable(
                            new StyledTableRow("Raft:", raft.RaftName),
                            new StyledTableRow("Type:", raftItem.ItemType),
                            new StyledTableRow("Name:", raftItem.ItemName),
                            new StyledTableRow("Last modified:", WUtil.FormatFriendlyUserActionTime(raftItem.ModifiedByUser, raftItem.LastWriteTime.UtcDateTime))
                        )
                    ),
                    new TitledContainer(
                        "Recent Versions",
                        new StyledTable(
                            versions.Select(ver =>
                                new StyledTableRow(
                                    new PopupHyperlink(ViewRaftItemPage.BuildUrl(this.RaftItemId, ver.ItemVersion), $"#{ver.ItemVersion}"),
                                    WUtil.FormatFriendlyUserActionTime(ver.ModifiedByUser, ver.LastWriteTime.UtcDateTime),
                                    new SmallDeleteActionButton(ActionHandlerDirective.Create<int?, string>(DeleteVersion, (ver as DatabaseRaftItem2)?.RaftItemId, ver.ItemVersion))
                                    {
                                        // The version delete button shows only for database rafts
                                        // with more than one loaded version, so a sole version
                                        // cannot be removed here. It sends the DatabaseRaftItem2
                                        // id, which is null for any other item kind, with the
                                        // version number as a string.
                                        ConfirmationMessage = "Are you sure you want to delete the specific version?",
                                        Visible = versions.Count > 1 && raft is DatabaseRaftRepository,
                                        RefreshOnClose = true
                                    }
                                )
                            )
                        )
                    )
                    {
                        // The whole version column is hidden when the raft has no versioning,
                        // leaving only the item details.
                        Visible = raft.SupportsVersioning
                    }
                ),
                new TitledContainer(
                    "Raw Content",
                    txtContents,
                    new ActionButtonContainer(
                        new ActionButtonLink(ActionHandlerDirective.Create<string>(DeleteRawItem, this.RaftItemId.ToString()), "Delete Raft Item")
                        {
                            // After deletion the item no longer exists, so closing the dialog
                            // redirects to the raft's item list instead of reloading this page.
                            ConfirmationMessage = "Are you sure you want to delete this raft item?",
                            RedirectToOnClose = ListRaftItemsPage.BuildUrl(this.RaftId)
                        },
                        new PostBackButtonLink("Save Raw Contents", () =>
                        {
                            // The text is written exactly as entered, without trimming, and the
                            // browser is then sent to the item list.
                            RaftItems.WriteItem(this.RaftItemId, txtContents.Value);
                            this.Context.Response.Redirect(ListRaftItemsPage.BuildUrl(this.RaftId));
                        })
                    ) { Visible = !raft.IsReadOnly }
                )
            )
        );
    }

    /// <summary>
    /// The version arrives as a string and is parsed with int.Parse, so a non-numeric value throws
    /// FormatException before any database call.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    private static void DeleteVersion(int? raftItemId, string version)
    {
        DB.Rafts_DeleteRaftItemVersion(raftItemId, int.Parse(version));
    }

    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    private static void DeleteRawItem(string raftItemId)
    {
        // The id is the text from RaftItemId.ToString() when the page was built and is parsed back
        // here. Blank or unparsable text is rejected with ArgumentNullException.
        if (string.IsNullOrWhiteSpace(raftItemId))
            throw new ArgumentNullException(nameof(raftItemId));

        var id = RaftItemId.Parse(raftItemId);

        if (id == null)
            throw new ArgumentNullException(nameof(raftItemId));

        RaftItems.DeleteItem(id);
    }
}
