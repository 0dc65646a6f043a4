/*
 * Default assets page, also reached by temporary redirect from "/assets/scripts", listing a raft's
 * PowerShell scripts. From the Script items the base page loads, it keeps names ending in ".ps1"
 * and shows each with the extension stripped, linked to EditScriptPage. Each row also shows
 * version history and modified date, plus a delete button for users who may manage a writable
 * raft. Its add button opens CreateScriptPage with ".ps1" preselected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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
    [PageTitle("Script Assets")]
    [CanonicalUrl("/assets")]
    [AlternateUrl("/assets/scripts", RedirectType = RedirectType.Temporary)]
    internal sealed class PowerShellScriptsOverviewPage : RaftContentsPageBase<PowerShellScriptsOverviewPage>
    {
        /// <summary>
        /// Shell scripts share this item type, so they arrive here too and are filtered out below.
        /// </summary>
        protected override RaftItemType? ItemType => RaftItemType.Script;

        protected override Banner CreateBanner() => new Banner("Assets");

        /// <summary>
        /// Bound per row by the delete buttons; the manage permission is checked on the AJAX call
        /// itself.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
        private static Task DeleteScript(int raftId, string planName, string environmentName) => DeleteItemAsync(raftId, RaftItemType.Script, planName, environmentName);

        protected override IEnumerable<Element> CreateBodyContent(int raftId, IList<RaftItem> items)
        {
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Assets_View))
                return new Element[] { InfoBox.Warning("The current user (" + ((IUserDirectoryPrincipal)WebUserContext.UserInfo).DisplayName + ") does not have permission to view assets.") };

            // A read-only raft or missing manage permission hides every delete button and the add
            // button.
            bool canManage = !this.RaftInfo.ReadOnly && WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage);
            // Case-sensitive: "Setup.PS1" is not listed here, though EditScriptPage would open it
            // in PowerShell mode.
            var scripts = items.Where(p => p.ItemName.EndsWith(".ps1")).ToList();

            // Names drop exactly four characters, so "backup.ps1" shows as "backup", which the
            // filter above makes valid; the empty-table row counts the filtered list, so a raft
            // holding only shell scripts still shows it.
            return new Element[] 
            { 
                new StyledTable(
                    new StyledTableHeaderRow("Name", "Version", "Last Modified", ""),
                    GetTableRows(scripts, 4, (p, name) => new StyledTableRow(
                        new PopupHyperlink { Href = EditScriptPage.BuildUrl(raftId, p.ItemName, environment: this.RaftEnvironment), InnerText = p.ItemName.Substring(0, p.ItemName.Length - ".ps1".Length) },
                        new A(RaftItemVersionsPage.BuildUrl(raftId, p.ItemType, p.ItemName, this.RaftEnvironment), p.ItemVersion.CoalesceString("N/A")) { Attributes = { { "title", "Click to view version history..." } } },
                        FormatRaftItemDate(p.LastWriteTime.UtcDateTime),
                        new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int, string, string>(DeleteScript, raftId, p.ItemName, this.RaftEnvironment), "Are you sure you want to delete this script?\n\n This cannot be undone.") { RefreshOnClose = true }) { Visible = canManage }
                    )),
                    new StyledTableRow(new StyledTableCell("There are no PowerShell scripts.") { ColumnSpan = 4 }) { Visible = scripts.Count == 0 }
                ),
                new ActionButtonContainer(
                    new OpenModalButtonLink(CreateScriptPage.BuildUrl(raftId, ".ps1", RaftEnvironment), "Add PowerShell Script") { RefreshOnClose = true }
                ) { Visible = canManage }
            };
        }

        protected override ISimpleControl CreateUnderlinedTabs()
        {
            // Highlights the PowerShell tab.
            return new AssetTabs(RaftId, AssetTabs.SelectedTab.PowerShell);
        }
    }
}
