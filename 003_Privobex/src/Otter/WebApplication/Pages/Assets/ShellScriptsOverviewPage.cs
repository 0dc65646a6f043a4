/*
 * Lists a raft's shell scripts: of the Script items the base page loads, only names ending in
 * ".sh" are shown, extension stripped and linked to EditScriptPage. Each row has version history
 * and modified date, plus a delete button for users who may manage a writable raft. The add button
 * opens CreateScriptPage with ".sh" preselected and reloads the list when the modal closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Tabs;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Pages.Plans;
using Privobex.Otter.WebApplication.Security;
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
    [PageTitle("Shell Script Assets")]
    [CanonicalUrl("/assets/shell-scripts")]
    internal sealed class ShellScriptsOverviewPage : RaftContentsPageBase<ShellScriptsOverviewPage>
    {
        /// <summary>
        /// Same item type as the PowerShell page; only the extension filter below tells the two
        /// apart.
        /// </summary>
        protected override RaftItemType? ItemType => RaftItemType.Script;

        protected override Banner CreateBanner() => new Banner("Assets");

        /// <summary>
        /// Bound per row by the delete buttons with raft, name and environment; the manage
        /// permission is checked on the AJAX call, not only by hiding buttons.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
        private static Task DeleteScript(int raftId, string planName, string environmentName) => DeleteItemAsync(raftId, RaftItemType.Script, planName, environmentName);

        protected override IEnumerable<Element> CreateBodyContent(int raftId, IList<RaftItem> items)
        {
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Assets_View))
                return new Element[] { InfoBox.Warning("The current user (" + ((IUserDirectoryPrincipal)WebUserContext.UserInfo).DisplayName + ") does not have permission to view assets.") };

            // Both the delete buttons and the add button depend on this flag.
            bool canManage = !this.RaftInfo.ReadOnly && WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage);
            // Case-sensitive: "run.SH" is left out, while EditScriptPage opens any name not ending
            // in ".ps1" in "sh" mode.
            var scripts = items.Where(p => p.ItemName.EndsWith(".sh")).ToList();

            // Names drop three characters, so "deploy.sh" shows as "deploy"; a missing version
            // reads "N/A", and the four-column "no shell scripts" row appears only when the
            // filtered list is empty.
            return new Element[] 
            { 
                new StyledTable(
                    new StyledTableHeaderRow("Name", "Version", "Last Modified", ""),
                    GetTableRows(scripts, 4, (p, name) => new StyledTableRow(
                        new PopupHyperlink(EditScriptPage.BuildUrl(raftId, p.ItemName, environment: this.RaftEnvironment), p.ItemName.Substring(0, p.ItemName.Length - ".sh".Length)),
                        new A(RaftItemVersionsPage.BuildUrl(raftId, p.ItemType, p.ItemName, this.RaftEnvironment), p.ItemVersion.CoalesceString("N/A")) { Attributes = { { "title", "Click to view version history..." } } },
                        FormatRaftItemDate(p.LastWriteTime.UtcDateTime),
                        new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int, string, string>(DeleteScript, raftId, p.ItemName, this.RaftEnvironment), "Are you sure you want to delete this script?\n\n This cannot be undone.") { RefreshOnClose = true }) { Visible = canManage }
                    )),
                    new StyledTableRow(new StyledTableCell("There are no shell scripts.") { ColumnSpan = 4 }) { Visible = scripts.Count == 0 }
                ),
                new ActionButtonContainer(
                    new OpenModalButtonLink(CreateScriptPage.BuildUrl(raftId, ".sh", RaftEnvironment), "Add Shell Script") { RefreshOnClose = true }
                ) { Visible = canManage }
            };
        }

        protected override ISimpleControl CreateUnderlinedTabs()
        {
            // Highlights the Shell tab.
            return new AssetTabs(RaftId, AssetTabs.SelectedTab.Shell);
        }
    }
}
