/*
 * Shows a fixed strip of four job page tabs whose links take no raft id. A tab is marked selected
 * when it matches the SelectedTab passed in.
 */
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.Otter.WebApplication.Controls.Tabs
{
    internal sealed class JobTabs : SimpleVirtualCompositeControl
    {
        public JobTabs(SelectedTab selectedTab)
        {
            this.Controls.Add(
                new UnderlinedTabs(
                    new Tab("Upcoming", UpcomingJobsPage.BuildUrl(), selectedTab == SelectedTab.Upcoming),
                    new Tab("Recurring", RecurringJobsOverviewPage.BuildUrl(), selectedTab == SelectedTab.Recurring),
                    new Tab("History", JobsHistoryPage.BuildUrl(), selectedTab == SelectedTab.History),
                    new Tab("Templates", JobTemplatesOverviewPage.BuildUrl(), selectedTab == SelectedTab.Templates)
                )
            );
        }

        /// <summary>
        /// Each member pairs with one tab above, so adding a member needs a matching Tab or nothing
        /// will show as selected.
        /// </summary>
        public enum SelectedTab
        {
            Upcoming,
            Recurring,
            History,
            Templates
        }
    }
}
