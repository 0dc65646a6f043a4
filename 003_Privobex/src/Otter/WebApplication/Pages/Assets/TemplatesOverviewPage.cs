/*
 * Lists the template assets of one raft as a table with links to the editor, last-modified dates,
 * per-row delete buttons and a create button, above tabs for the other asset kinds. The base page
 * supplies the raft, its read-only flag and the items and calls the Create overrides. Each delete
 * button calls the static Ajax method with the raft id and item name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Extensions;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Pages.Plans;
using Privobex.Otter.WebApplication.Pages.Plans.Editor;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;

namespace Privobex.Otter.WebApplication.Pages.Assets
{
    [Privobex.Web.PageFree.PageTitle("Template Assets")]
    [Privobex.Web.PageFree.CanonicalUrl("/assets/templates")]
    [Privobex.Security.SecuredTaskRequired(OtterSecuredTask.Assets_View)]
    internal sealed class TemplatesOverviewPage : RaftContentsPageBase<TemplatesOverviewPage>
    {
        /// <summary>
        /// Template is also hard-coded in DeletePlan and in the create link, so changing the listed
        /// kind means changing all three.
        /// </summary>
        protected override RaftItemType? ItemType => RaftItemType.Template;

        /// <summary>
        /// Deleting needs Assets_Manage on top of the class-level Assets_View, so a user who can
        /// only view the list cannot run it.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod(),Privobex.Security.SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
        private static Task DeletePlan(int raftId, string planName)
        {
            return DeleteItemAsync(raftId, RaftItemType.Template, planName);
        }

        protected override Banner CreateBanner()
        {
            return new Banner("Assets");
        }
        /// <summary>
        /// With an empty list the table holds only its header and the "no templates" row, because
        /// that row is visible only when the count is zero.
        /// </summary>
        protected override IEnumerable<Element> CreateBodyContent(int raftId, IList<RaftItem> items)
        {
            // canManage only hides the delete and create controls; the Ajax delete method keeps
            // its own task check.
            var canManage = !this.RaftInfo.ReadOnly && WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage);

            return new Element[]
            {
                new StyledTable(
                    new StyledTableHeaderRow("Name", "Last Modified", ""),
                    items.Select(
                        p => new StyledTableRow(
                            new PopupHyperlink { Href = PlanEditorPage.BuildUrl(raftId, p.ItemType, p.ItemName), InnerText = p.ItemName },
                            FormatRaftItemDate(p.LastWriteTime.UtcDateTime),
                            new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync(DeletePlan,raftId,p.ItemName), "Are you sure you want to delete this template?\n\n This cannot be undone.") { RefreshOnClose = true }) { Visible = canManage }
                        )
                    ),
                    new StyledTableRow(new StyledTableCell("There are no templates.") { ColumnSpan = 4 }) { Visible = items.Count == 0 }
                ),
                new ActionButtonContainer( new OpenModalButtonLink(CreatePlanPage.BuildUrl(raftId, RaftItemType.Template), "Create Template") { RefreshOnClose = true } ) {Visible = canManage }
            };
        }
        protected override UnderlinedTabs CreateUnderlinedTabs()
        {
            // The tab whose third argument is true is this page; the others link to sibling pages
            // for the same raft.
            return new UnderlinedTabs(
                new Tab("PowerShell Scripts", PowerShellScriptsOverviewPage.BuildUrl(this.RaftId)),
                new Tab("Shell Scripts", ShellScriptsOverviewPage.BuildUrl(this.RaftId)),
                new Tab("Templates", TemplatesOverviewPage.BuildUrl(this.RaftId), true),
                new Tab("Text Templates", TextTemplatesOverviewPage.BuildUrl(this.RaftId)),
                new Tab("Other files", OtherFilesOverviewPage.BuildUrl(this.RaftId))
            );
        }
    }
}
