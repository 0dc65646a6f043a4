/*
 * Draws the shared tab strip for the job pages. A tab is highlighted when the page passed in
 * matches that tab's page type.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.Otter.WebApplication.Pages.Jobs;

internal sealed class JobTabs : SimplePageControl
{
    public JobTabs(OtterSimplePage page)
    {
        this.Controls.Add(
            new HollowTabs(
                new Tab("Templates", ListJobTemplatesPage.BuildUrl(), page is ListJobTemplatesPage),
                new Tab("Upcoming & Recurring", ListJobsPage.BuildUrl(), page is ListJobsPage),
                new Tab("History", ListCompletedJobsPage.BuildUrl(), page is ListCompletedJobsPage)
            )
        );
    }
}
