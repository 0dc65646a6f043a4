/*
 * Lists the orchestration plans of one raft as a table. Each row links to the plan editor and to
 * version history, and can carry a link that creates an orchestration job and a delete button. It
 * is a set of overrides on the raft-contents base page, which supplies the raft id, the raft info
 * and the item list. The current user's permissions and the raft's read-only flag decide which
 * links and buttons are visible. The job link names the plan with a prefix that says which raft,
 * and which environment for pipeline rafts, the plan lives in.
 */
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Controls.Tabs;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack.Net;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using static Privobex.Otter.Data.Domains;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Pages.Assets;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Plans.Editor;
using Privobex.Otter.WebApplication.Pages.Servers;
using Tuple = System.ValueTuple<string, string>;

namespace Privobex.Otter.WebApplication.Pages.Plans
{
    [CanonicalUrl("/plans")]
    [AlternateUrl("/plans/orchestration", RedirectType = RedirectType.TemporaryRedirect)]
    [PageTitle("View Orchestration Plans")]
    internal sealed class OrchestrationPlansOverviewPage : RaftContentsPageBase<OrchestrationPlansOverviewPage>
    {
        /// <summary>
        /// Limits the base page to orchestration items, so only orchestration plans reach
        /// CreateBodyContent.
        /// </summary>
        protected override RaftItemType? ItemType => RaftItemType.Orchestration;

        /// <summary>
        /// Called from the browser by each row's delete button through ActionHandlerDirective, and
        /// checked against the manage-plans task on the server, whatever the button's visibility
        /// was.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.OrchestrationPlans_Manage)]
        private static Task DeletePlan(int raftId, string planName, string environmentName)
        {
            return DeleteItemAsync(raftId, RaftItemType.Orchestration, planName, environmentName);
        }

        protected override Banner CreateBanner()
        {
            return new Banner("Plans");
        }
        protected override ISimpleControl CreateUnderlinedTabs()
        {
            return new PlanTabs(this.RaftId, PlanTabs.SelectedTab.Orchestration);
        }
        protected override IEnumerable<Element> CreateBodyContent(int raftId, IList<RaftItem> items)
        {
            // Without view permission the page shows only a warning that names the user, not an
            // empty table.
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.OrchestrationPlans_View))
                return new[] { InfoBox.Warning("The current user (" + ((IUserDirectoryPrincipal)WebUserContext.UserInfo).DisplayName + ") does not have permission to view orchestration plans.") };

            // A read-only raft hides the delete and create buttons even for users who may manage
            // plans.
            bool canManage = !this.RaftInfo.ReadOnly && WebUserContext.CanPerformTask(OtterSecuredTask.OrchestrationPlans_Manage);
            bool canCreateJobs = WebUserContext.CanPerformTask(OtterSecuredTask.Jobs_Manage);

            // The prefix stays empty only when the sole raft is the default one, so plain plan
            // names keep working in that setup.
            var raftPrefix = "";
            var rafts = DB.Rafts_GetRafts();
            if (rafts.Count != 1 || rafts[0].Raft_Name != RaftRepository.DefaultName)
            {
                // For a non-pipeline raft named "Ops" and a plan "deploy", the job gets
                // "Ops::deploy"; an id not in the list yields just "::deploy".
                if (!this.RaftInfo.IsPipelineRaft)
                    raftPrefix = (rafts.FirstOrDefault(r => r.Raft_Id == raftId)?.Raft_Name ?? string.Empty) + "::";
            }
            // Pipeline rafts always get a prefix that includes the environment, even in a
            // single-raft setup; raft "Pipe" with environment "Prod" gives "Pipe|Prod::deploy".
            if (this.RaftInfo.IsPipelineRaft)
                raftPrefix = $"{rafts.First(r => r.Raft_Id == raftId).Raft_Name}|{this.RaftInfo.EnvironmentName}::";

            // The empty-state row is always built but is visible only when the raft has no plans.
            return new Element[]
            {
                new StyledTable(
                    new StyledTableHeaderRow("Name", "Version", "Last Modified", ""),
                    this.GetTableRows(
                        items,
                        4,
                        (p, name) => new StyledTableRow
                        (
                            new PopupHyperlink { Href = PlanEditorPage.BuildUrl(raftId, p.ItemType, p.ItemName, environment: this.RaftEnvironment), InnerText = name },
                            new A(RaftItemVersionsPage.BuildUrl(raftId, p.ItemType, p.ItemName, this.RaftEnvironment), AH.CoalesceString(p.ItemVersion, "N/A")) { Attributes = { { "title", "Click to view version history..." } } },
                            FormatRaftItemDate(p.LastWriteTime.UtcDateTime),
                            new ActionButtonContainer(
                                new ModalHyperLink(CreateOrEditJobPage.BuildUrl(JobTypeCode.Orchestration, plan: raftPrefix + p.ItemName), "") { Visible = canCreateJobs, Class = "icon run", Attributes = { { "title", "Create orchestration job to execute this plan..." } } },
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.CreateAsync<int, string, string>(DeletePlan, raftId, p.ItemName, this.RaftEnvironment),
                                    "Are you sure you want to delete this plan?\n\n This cannot be undone."
                                )
                                {
                                    RefreshOnClose = true,
                                    Visible = canManage
                                }
                            )
                        )
                    ),
                    new StyledTableRow(new StyledTableCell("There are no orchestration plans.") { ColumnSpan = 4 }) { Visible = items.Count == 0 }
                ),
                new ActionButtonContainer(new OpenModalButtonLink(CreatePlanPage.BuildUrl(raftId, RaftItemType.Orchestration, this.RaftEnvironment), "Create Orchestration Plan") { RefreshOnClose = true }) { Visible = canManage }
            };
        }
    }
}
