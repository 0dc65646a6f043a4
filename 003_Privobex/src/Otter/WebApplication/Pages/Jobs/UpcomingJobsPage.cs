/*
 * Builds the upcoming-jobs listing. Within one database context it reads pending, faulted and
 * disabled jobs and loads each job's full record to get its targets. Each job becomes a table row
 * with an edit link, its type name, a run-date or status cell, target buttons and a delete button.
 * The three row lists are fully built before the context is disposed. They are then placed in one
 * table, in that order, under the job tabs, followed by buttons that open the create dialog for
 * configuration or orchestration jobs.
 */
using System;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Schedules;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Tabs;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [CanonicalUrl("/jobs")]
    [PageTitle("Jobs")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class UpcomingJobsPage : OtterSimplePageBase
    {
        /// <summary>
        /// Returns this page's URL with no query arguments, for use as a link target from other
        /// pages.
        /// </summary>
        internal static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<UpcomingJobsPage>();
        }

        protected override void CreateChildControls()
        {
            // Declared outside the using block so the rows built while the context is open can be
            // added to the page after it is disposed.
            IList<StyledTableRow> pendingJobs, timedOutJobs, disabledJobs;
            // Every query below ends in ToList, so all reads run while this context is still open;
            // a deferred query would instead be enumerated after disposal.
            using (var db = new Otter.Data.DB.Context())
            {
                // Each pending job costs one extra Jobs_GetJob call, which supplies the extended
                // environment, server role and server lists. The TryGetSchedule result is kept
                // even when it is null, because the row lambda tests for that case.
                pendingJobs = (from job in db.Jobs_GetJobs(null, JobStateCode.Pending).ToList()
                               let data = db.Jobs_GetJob(job.Job_Id)
                               let schedule = Schedule.TryGetSchedule(job.Schedule_Configuration)
                               select new
                               {
                                   // TargetAll is true only when the job names no environment, no
                                   // server role and no server. It decides whether the italic note
                                   // in the Target cell is visible.
                                   Job = job,
                                   Schedule = schedule,
                                   Environments = data.Environments_Extended,
                                   ServerRoles = data.ServerRoles_Extended,
                                   Servers = data.Servers_Extended,
                                   TargetAll = !data.Environments_Extended.Any() && !data.ServerRoles_Extended.Any() && !data.Servers_Extended.Any()
                               }).Select(j =>
                               {
                                   // An explicit Start_Date is shown ahead of the schedule's
                                   // computed next run. When both Start_Date and Schedule are
                                   // null, no run time is known and a placeholder is shown.
                                   return new StyledTableRow(
                                       new ModalHyperLink(CreateOrEditJobPage.BuildUrl(jobType: j.Job.JobType_Code, jobId: j.Job.Job_Id), j.Job.Job_Name),
                                       DataDomain<JobTypeCode>.GetName(j.Job.JobType_Code),
                                       j.Job.Start_Date == null && j.Schedule == null ? (object)"unknown" : WUtil.FormatUtcDateTime(j.Job.Start_Date ?? j.Schedule.GetNextRunTime()),
                                       new StyledTableCell(
                                           new SimpleHtml.I(j.Job.Plan_Name == null ? "all servers" : "none specified") { Visible = j.TargetAll },
                                           new InlineButtonContainer(
                                               from e in j.Environments select new EnvironmentButtonLink(e),
                                               from r in j.ServerRoles select new ServerRoleButtonLink(r),
                                               from s in j.Servers select new ServerButtonLink(s)
                                           ) { Small = true }
                                       ),
                                       new ActionButtonContainer(
                                           new SmallDeleteButton(DeleteJobPage.BuildUrl(j.Job.Job_Id))
                                       )
                                   );
                               }).ToList();
                // Jobs in the Faulted state. No schedule is parsed here because their Run Date
                // cell shows a "Faulted" error block instead of a time.
                timedOutJobs = (from job in db.Jobs_GetJobs(null, JobStateCode.Faulted).ToList()
                                let data = db.Jobs_GetJob(job.Job_Id)
                                select new
                                {
                                    // Same target projection as for pending jobs, without the
                                    // schedule.
                                    Job = job,
                                    Environments = data.Environments_Extended,
                                    ServerRoles = data.ServerRoles_Extended,
                                    Servers = data.Servers_Extended,
                                    TargetAll = !data.Environments_Extended.Any() && !data.ServerRoles_Extended.Any() && !data.Servers_Extended.Any()
                                }).Select(j =>
                                {
                                    // The cells line up column for column with the pending rows,
                                    // so all three lists fit under one header. For example, a
                                    // faulted job with no targets and a null Plan_Name shows
                                    // "Faulted" under Run Date and "all servers" under Target.
                                    return new StyledTableRow(
                                        new ModalHyperLink(CreateOrEditJobPage.BuildUrl(jobType: j.Job.JobType_Code, jobId: j.Job.Job_Id), j.Job.Job_Name),
                                        DataDomain<JobTypeCode>.GetName(j.Job.JobType_Code),
                                        InfoBlock.Error("Faulted"),
                                        new StyledTableCell(
                                            new SimpleHtml.I(j.Job.Plan_Name == null ? "all servers" : "none specified") { Visible = j.TargetAll },
                                            new InlineButtonContainer(
                                                from e in j.Environments select new EnvironmentButtonLink(e),
                                                from r in j.ServerRoles select new ServerRoleButtonLink(r),
                                                from s in j.Servers select new ServerButtonLink(s)
                                            ) { Small = true }
                                        ),
                                        new ActionButtonContainer(
                                            new SmallDeleteButton(DeleteJobPage.BuildUrl(j.Job.Job_Id))
                                        )
                                    );
                                }).ToList();

                // Disabled jobs are listed after faulted ones, and their Run Date cell holds a
                // "Disabled" warning block.
                disabledJobs = (from job in db.Jobs_GetJobs(null, JobStateCode.Disabled).ToList()
                                let data = db.Jobs_GetJob(job.Job_Id)
                                let schedule = Schedule.TryGetSchedule(job.Schedule_Configuration)
                                select new
                                {
                                    Job = job,
                                    Schedule = schedule,
                                    Environments = data.Environments_Extended,
                                    ServerRoles = data.ServerRoles_Extended,
                                    Servers = data.Servers_Extended,
                                    TargetAll = !data.Environments_Extended.Any() && !data.ServerRoles_Extended.Any() && !data.Servers_Extended.Any()
                                }).Select(j =>
                                {
                                    // The italic note shows only when TargetAll is true. It reads
                                    // "all servers" when the job has no plan name and "none
                                    // specified" when it has one. Any targets render as small
                                    // button links: environments first, then server roles, then
                                    // servers.
                                    return new StyledTableRow(
                                        new ModalHyperLink(CreateOrEditJobPage.BuildUrl(jobType: j.Job.JobType_Code, jobId: j.Job.Job_Id), j.Job.Job_Name),
                                        DataDomain<JobTypeCode>.GetName(j.Job.JobType_Code),
                                        InfoBlock.Warning("Disabled"),
                                        new StyledTableCell(
                                            new SimpleHtml.I(j.Job.Plan_Name == null ? "all servers" : "none specified") { Visible = j.TargetAll },
                                            new InlineButtonContainer(
                                                from e in j.Environments select new EnvironmentButtonLink(e),
                                                from r in j.ServerRoles select new ServerRoleButtonLink(r),
                                                from s in j.Servers select new ServerButtonLink(s)
                                            ) { Small = true }
                                        ),
                                        new ActionButtonContainer(
                                            new SmallDeleteButton(DeleteJobPage.BuildUrl(j.Job.Job_Id))
                                        )
                                    );
                                }).ToList();
            }

            // Rows appear in the order pending, faulted, disabled. The "no upcoming jobs" row is
            // visible only when there are no pending and no faulted jobs. So when only disabled
            // jobs exist, that message appears beneath their rows.
            this.MainContent.Add(
                new Banner("Jobs"),
                new ContentContainer(
                    new JobTabs(JobTabs.SelectedTab.Upcoming),
                    new StyledTable(
                        new StyledTableHeaderRow("Name", "Type", "Run Date", "Target", ""),
                        pendingJobs,
                        timedOutJobs,
                        disabledJobs,
                        new StyledTableRow("There are no upcoming jobs.") { Visible = !pendingJobs.Any() && !timedOutJobs.Any() }
                    ),
                    new ActionButtonContainer(
                        new ButtonLinks.OpenModalButtonLink(CreateOrEditJobPage.BuildUrl(jobType: JobTypeCode.Configuration), "Create Configuration Job") { Class = "button solid grey" },
                        new ButtonLinks.OpenModalButtonLink(CreateOrEditJobPage.BuildUrl(jobType: JobTypeCode.Orchestration), "Create Orchestration Job")
                    )
                )
            );
        }
    }
}
