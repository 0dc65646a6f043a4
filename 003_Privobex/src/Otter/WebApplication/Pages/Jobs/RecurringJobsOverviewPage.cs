/*
 * Lists recurring jobs by reading all pending jobs, loading each job's details and keeping only
 * jobs that have a schedule. Each kept job becomes a row. The job name opens the edit modal, and
 * the schedule is given as a description. The latest completed execution is a link, the targeted
 * environments, server roles and servers appear as buttons, and a delete button ends the row.
 * Below the table, two buttons open the create modal for a recurring configuration job or a
 * recurring orchestration job.
 */
using System.Collections.Generic;
using System.Linq;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.Domains;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Schedules;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Tabs;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    /// <summary>
    /// Viewing requires the Jobs_ViewHistory task, the same task the history page checks.
    /// </summary>
    [Privobex.Web.PageFree.PageTitle("Recurring Jobs")]
    [Privobex.Web.PageFree.CanonicalUrl("/jobs/recurring")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Jobs_ViewHistory)]
    internal sealed class RecurringJobsOverviewPage : OtterSimplePageBase
    {
        internal static string BuildUrl() => HttpArgumentProvider.BuildUrl<RecurringJobsOverviewPage>();

        protected override void CreateChildControls()
        {
            // Filled inside the using block so the context can be disposed before the page
            // controls are added.
            IList<StyledTableRow> rows;

            using (var db = new Context())
            {
                // ToList reads the pending jobs fully before each job triggers its own Jobs_GetJob
                // call on the same context. A null Schedule_Id drops the job, while a null result
                // from TryGetSchedule keeps it and shows a dash. TargetAll is true only when the
                // job names no environment, role or server; the italic note then reads "all
                // servers" when Plan_Name is null and "none specified" otherwise.
                rows = db.Jobs_GetJobs(null, JobStateCode.Pending)
                    .ToList()
                    .Select(job => new { job, data = db.Jobs_GetJob(job.Job_Id) })
                    .Where(a => a.job.Schedule_Id != null)
                    .Select(
                        a => new
                        {
                            Job = a.job,
                            Schedule = Privobex.Otter.Schedules.Schedule.TryGetSchedule(a.job.Schedule_Configuration),
                            Environments = a.data.Environments_Extended,
                            ServerRoles = a.data.ServerRoles_Extended,
                            Servers = a.data.Servers_Extended,
                            TargetAll = (!a.data.Environments_Extended.Any() && !a.data.ServerRoles_Extended.Any() && !a.data.Servers_Extended.Any())
                        }
                    )
                    .Select(
                        j => new StyledTableRow(
                            new ModalHyperLink(
                                CreateOrEditJobPage.BuildUrl(j.Job.JobType_Code, null, j.Job.Job_Id),
                                j.Job.Job_Name
                            ),
                            j.Schedule == null ? "-" : j.Schedule.GetDescription().ToControl(),
                            j.Job.LatestCompleted_Execution_Id == null ? "-" : new A(ExecutionDetailsPage.BuildUrl(j.Job.LatestCompleted_Execution_Id.Value), Privobex.Otter.Web.WUtil.FormatUtcDateTime(j.Job.LatestCompleted_Execution_Start_Date, Otter.Web.DateTimeFormat.Auto)),
                            new StyledTableCell(
                                new I(j.Job.Plan_Name == null ? "all servers" : "none specified") { Visible = j.TargetAll },
                                new InlineButtonContainer(
                                    from e in j.Environments
                                    select new EnvironmentButtonLink(e),
                                    from r in j.ServerRoles
                                    select new ServerRoleButtonLink(r),
                                    from s in j.Servers
                                    select new ServerButtonLink(s)
                                ) { Small = true }
                            ),
                            new Privobex.Web.Controls.Layout.ActionButtonContainer(
                                new SmallDeleteButton(
                                    DeleteJobPage.BuildUrl(j.Job.Job_Id)
                                )
                            )
                        )
                    ).ToList();
            }

            // The five header columns match the five cells of each row, and the last column holds
            // the delete action.
            this.MainContent.Add(
                new Banner("Jobs"),
                new ContentContainer(
                    new JobTabs(JobTabs.SelectedTab.Recurring),
                    new StyledTable(
                        new StyledTableHeaderRow("Name", "Schedule", "Last Executed", "Target", ""),
                        rows,
                        new StyledTableRow(
                            new StyledTableCell("There are no recurring jobs.") { ColumnSpan = 5 }
                        )
                        {
                            // The message row spans all five columns and appears only when no
                            // recurring job was found.
                            Visible = !rows.Any()
                        }
                    ),
                    new Privobex.Web.Controls.Layout.ActionButtonContainer(
                        new OpenModalButtonLink(
                            CreateOrEditJobPage.BuildUrl(JobTypeCode.Configuration, true),
                            "Create Recurring Configuration Job"
                        ) { Class = "button solid grey" },
                        new OpenModalButtonLink(
                            CreateOrEditJobPage.BuildUrl(JobTypeCode.Orchestration, true),
                            "Create Recurring Orchestration Job"
                        )
                    )
                )
            );
        }
    }
}
