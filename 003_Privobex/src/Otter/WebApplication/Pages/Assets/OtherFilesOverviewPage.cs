/*
 * Lists a raft's file-type items as a table with download links, version-history links,
 * last-modified dates and per-row delete buttons, plus an Upload File button that opens
 * UploadAssetFilePage in a modal. The raft ID and items reach this page through CreateBodyContent,
 * and ItemType marks files as the item kind it shows. Delete and upload controls appear only when
 * the raft is writable and the user may manage assets. Deletion goes through an AJAX method that
 * demands that permission as well.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Tabs;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Pages.Plans;
using Privobex.Otter.WebApplication.Security;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Assets
{
    [CanonicalUrl("/assets/files")]
    [PageTitle("Other File Assets")]
    internal sealed class OtherFilesOverviewPage : RaftContentsPageBase<OtherFilesOverviewPage>
    {
        protected override RaftItemType? ItemType => RaftItemType.File;
        protected override Banner CreateBanner()
        {
            return new Banner("Assets");
        }

        /// <summary>
        /// The permission is checked on the server too, because the AJAX method can be called
        /// without the button. The planName parameter receives the item's name from the delete
        /// button.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
        private static Task DeleteFile(int raftId, string planName, string environmentName) => DeleteItemAsync(raftId, RaftItemType.File, planName, environmentName);

        protected override IEnumerable<Element> CreateBodyContent(int raftId, IList<RaftItem> items)
        {
            // Without view permission, the table is replaced by a single warning that names the
            // current user, and nothing else is yielded.
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Assets_View))
            {
                yield return InfoBox.Warning($"The current user ({WebUserContext.UserInfo.DisplayName}) does not have permission to view assets.");
                yield break;
            }

            // Read-only rafts hide the delete and upload controls even from users who may manage
            // assets.
            bool canManage = !this.RaftInfo.ReadOnly && WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage);

            // The last row spans all four columns and is visible only when the item list is empty.
            yield return new StyledTable(
                new StyledTableHeaderRow("Name", "Version", "Last Modified", ""),
                GetTableRows(items, 4, (p, name) => new StyledTableRow(
                    new A(DownloadRaftItemHandler.BuildUrl(raftId, p, this.RaftEnvironment), p.ItemName),
                    new A(RaftItemVersionsPage.BuildUrl(raftId, p.ItemType, p.ItemName, this.RaftEnvironment), AH.CoalesceString(p.ItemVersion, "N/A")) { Attributes = { { "title", "Click to view version history..." } } },
                    this.FormatRaftItemDate(p.LastWriteTime.UtcDateTime),
                    new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync(DeleteFile, raftId, p.ItemName, this.RaftEnvironment), "Are you sure you want to delete this file?\n\n This cannot be undone.") { RefreshOnClose = true })
                    { Visible = canManage }
                )),
                new StyledTableRow(new StyledTableCell("There are no other files.") { ColumnSpan = 4 }) { Visible = items.Count == 0 }
            );
            // RefreshOnClose reloads this list after the upload modal closes, so the new file
            // shows up.
            yield return new ActionButtonContainer(
                new OpenModalButtonLink(UploadAssetFilePage.BuildUrl(raftId, this.RaftEnvironment), "Upload File") { RefreshOnClose = true }
            ) { Visible = canManage };
        }

        protected override ISimpleControl CreateUnderlinedTabs() => new AssetTabs(this.RaftId, AssetTabs.SelectedTab.OtherFiles);
    }
}
