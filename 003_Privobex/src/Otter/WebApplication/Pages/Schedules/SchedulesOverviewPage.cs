/*
 * Builds the schedules overview from DB.Schedules_GetSchedules(true). Each row links the schedule
 * name to the create/update modal and shows a description parsed from the stored configuration. It
 * also links the active job count to the recurring jobs page and offers a delete button that posts
 * the row's id to DeleteSchedule through an AJAX handler. The modals and the delete button refresh
 * the page when closed.
 */
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Schedules
{
    /// <summary>
    /// Lists every schedule with its description and active job count. Viewing needs Jobs_ViewHistory;
    /// the delete handler below needs Jobs_Manage, as the pages that change jobs do.
    /// </summary>
    [CanonicalUrl("/schedules")]
    [PageTitle("Schedules Overview")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_ViewHistory)]
    internal sealed class SchedulesOverviewPage : OtterSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SchedulesOverviewPage>();

        /// <summary>
        /// Receives the id that was bound into a row's delete button by ActionHandlerDirective. It
        /// runs only after the user accepts the confirmation prompt, and the button's
        /// RefreshOnClose reloads the page so the row disappears.
        /// </summary>
        [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
        [AjaxMethod]
        private static void DeleteSchedule(int scheduleId)
        {
            DB.Schedules_DeleteSchedule(scheduleId);
        }

        protected override void CreateChildControls()
        {
            // ToList materializes the rows once, so the table and the empty check below use the
            // same list without querying again. If the stored configuration cannot be turned into
            // a Schedule, the null-conditional leaves the description cell empty instead of
            // throwing.
            var items = (from s in DB.Schedules_GetSchedules(true)
                         select new StyledTableRow(
                             new ModalHyperLink { Href = CreateOrUpdateSchedulePage.BuildUrl(s.Schedule_Id), InnerText = s.Schedule_Name, RefreshOnClose = true },
                             Schedule.TryGetSchedule(s.Schedule_Configuration)?.GetDescription().ToControl(),
                            new A(s.Active_Job_Count) { Href = RecurringJobsOverviewPage.BuildUrl() },
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteSchedule, s.Schedule_Id))
                                {
                                    ConfirmationMessage = "Are you sure you want to delete this schedule? Any jobs with it will also be deleted.",
                                    RefreshOnClose = true
                                }
                            )
                        )).ToList();

            // Builds the banner's breadcrumb so that it leads back to the Administration overview,
            // ahead of the page title.
            var breadcrumb = new Breadcrumb();
            breadcrumb.Add("Administration", AdministrationOverviewPage.BuildUrl());

            // The "no schedules" row is visible only when the list is empty. The create button is
            // shown to anyone who can see the page.
            this.MainContent.Add(
                new Banner(new BannerSection(breadcrumb, new H1(this.Title))),
                new ContentContainer(
                    new StyledTable(
                        new StyledTableHeaderRow("Name", "Description", "Jobs", ""),
                        items,
                        new StyledTableRow("There are no schedules configured in Otter.") { Visible = !items.Any() }
                    ),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreateOrUpdateSchedulePage.BuildUrl(), "Create Schedule")
                        {
                            RefreshOnClose = true
                        }
                    )
                )
            );
        }
    }
}
