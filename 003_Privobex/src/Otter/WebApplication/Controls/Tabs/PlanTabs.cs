/*
 * Shows two underlined tabs for orchestration and configuration plans, both linked for the given
 * raft id. The one matching the SelectedTab passed in is marked selected.
 */
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Pages.Plans;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.Otter.WebApplication.Controls.Tabs
{
    internal sealed class PlanTabs : SimpleVirtualCompositeControl
    {
        public PlanTabs(int? raftId, SelectedTab selectedTab)
        {
            this.Controls.Add(
                new UnderlinedTabs(
                    new Tab("Orchestration", RaftContentsPageBase<OrchestrationPlansOverviewPage>.BuildUrl(raftId), selectedTab == SelectedTab.Orchestration),
                    new Tab("Configuration", RaftContentsPageBase<ConfigurationPlansOverviewPage>.BuildUrl(raftId), selectedTab == SelectedTab.Configuration)
                )
            );
        }

        public enum SelectedTab
        {
            Orchestration,
            Configuration
        }
    }
}
