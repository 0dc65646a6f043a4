/*
 * Lists a raft's PrivobexPlan items as modules in a table, with editor and version-history links
 * per row. For users who may manage a writable raft it adds delete buttons and a Create Module
 * button. RaftContentsPageBase loads the items; this class picks their type through ItemType and
 * fills in the banner, body and tabs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Pages.Plans;
using Privobex.Otter.WebApplication.Pages.Plans.Editor;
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
    /// <summary>
    /// Lists every PrivobexPlan item of the raft as a module; no name filter is applied.
    /// </summary>
    [PageTitle("Modules")]
    [CanonicalUrl("/assets/modules")]
    internal sealed class ModulesOverviewPage : RaftContentsPageBase<ModulesOverviewPage>
    {
        /// <summary>
        /// Chooses the raft item type listed on this page.
        /// </summary>
        protected override RaftItemType? ItemType => RaftItemType.PrivobexPlan;

        /// <summary>
        /// AJAX endpoint bound by each row's delete button to its raft, name and environment; the
        /// attribute checks the manage permission on the call itself, apart from hiding the
        /// buttons.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
        private static Task DeletePlan(int raftId, string planName, string environmentName) => DeleteItemAsync(raftId, RaftItemType.PrivobexPlan, planName, environmentName);

        protected override Banner CreateBanner() => new Banner("Assets");

        protected override IEnumerable<Element> CreateBodyContent(int raftId, IList<RaftItem> items)
        {
            // Without view permission the page shows only this warning.
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Assets_View))
                return new Element[] { InfoBox.Warning("The current user (" + ((IUserDirectoryPrincipal)WebUserContext.UserInfo).DisplayName + ") does not have permission to view assets.") };

            // One flag hides both the delete buttons and the create button; a read-only raft hides
            // them even for managers.
            bool canManage = !this.RaftInfo.ReadOnly && WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage);

            // Names open the plan editor in a popup, versions link to the history page with "N/A"
            // for a missing version, and the last row spans all four columns and shows only when
            // items is empty; RefreshOnClose on the delete and create buttons reloads the list
            // after each modal closes.
            return new Element[] 
            { 
                new StyledTable(
                    new StyledTableHeaderRow("Name", "Version", "Last Modified", ""),
                    GetTableRows(items, 4, (p, name) => new StyledTableRow
                    (
                        new PopupHyperlink { Href = PlanEditorPage.BuildUrl(raftId, p.ItemType, p.ItemName, environment: this.RaftEnvironment), InnerText = p.ItemName },
                        new A(RaftItemVersionsPage.BuildUrl(raftId, p.ItemType, p.ItemName, this.RaftEnvironment), p.ItemVersion.CoalesceString("N/A")) { Attributes = { { "title", "Click to view version history..." } } },
                        FormatRaftItemDate(p.LastWriteTime.UtcDateTime),
                        new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int, string, string>(DeletePlan, raftId, p.ItemName, this.RaftEnvironment), "Are you sure you want to delete this module?\n\n This cannot be undone.") { RefreshOnClose = true }) { Visible = canManage }
                    )),
                    new StyledTableRow(new StyledTableCell("There are no modules.") { ColumnSpan = 4 }) { Visible = items.Count == 0 }
                ),
                new ActionButtonContainer(
                    new OpenModalButtonLink(CreatePlanPage.BuildUrl(raftId, RaftItemType.PrivobexPlan, this.RaftEnvironment), "Create Module") { RefreshOnClose = true }
                ) { Visible = canManage }
            };
        }

        protected override ISimpleControl CreateUnderlinedTabs()
        {
            return new Controls.Tabs.AssetTabs(RaftId, Controls.Tabs.AssetTabs.SelectedTab.Modules);
        }
    }
}
