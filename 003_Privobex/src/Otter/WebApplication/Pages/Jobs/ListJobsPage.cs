/*
 * Lists every job not in the Completed state, with its schedule or current run, its targeting and
 * a delete action. Recurring jobs link to a remediation or script edit modal, depending on the job
 * type. A non-recurring job with a latest execution links to that execution's progress page, and
 * jobs that are neither are left out. If reading the configuration or building a row's description
 * throws, the row still appears, with the job name shown as an error block carrying the exception
 * message. Viewing requires the job-history task declared on the class.
 */
using Privobex.Data;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs;

[CanonicalUrl("/jobs/upcoming-and-recurring")]
[PageTitle("Upcoming & Recurring Jobs")]
[SecuredTaskRequired(OtterSecuredTask.Jobs_ViewHistory)]
internal sealed class ListJobsPage : OtterSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ListJobsPage>();
    }

    protected override void CreateChildControls()
    {
        var table = new StyledTable(
            new StyledTableHeaderRow(
                "Job",
                "Description",
                "Target",
                ""
            )
        );

        // Every state except Completed is listed, so finished successful jobs appear only
        // on the history page.
        var stateCodes = string.Join(",", from v in JobStateCode.GetValues() where v != JobStateCode.Completed select v);

        // The first two arguments are left null; only the state list restricts the query.
        foreach (var job in DB.Jobs_GetJobs(null, null, JobState_CodesCsv: stateCodes))
        {
            object? description;
            Element linkContent;
            // Starts null but is always assigned before the row is built: in the try block before
            // any branch, or in the catch block.
            JobConfiguration? config = null;

            try
            {
                config = JobConfiguration.CreateFromJob(job);
                // Every job type other than drift remediation is labelled as a script run.
                var jobType = config.JobType == JobType.RemediateDrift ? "Remediate drift" : "Run script";
                if (job.Recurring_Indicator)
                {
                    if (config.JobType == JobType.RemediateDrift)
                    {
                        linkContent = new ModalHyperLink(EditRecurringRemediationJobPage.BuildUrl(job.Job_Id), job.Job_Name)
                        {
                            UpdateOnClose = table
                        };
                    }
                    else
                    {
                        linkContent = new ModalHyperLink(EditRecurringJobPage.BuildUrl(job.Job_Id), job.Job_Name)
                        {
                            UpdateOnClose = table
                        };
                    }

                    // A disabled recurring job shows a warning in place of its schedule, and its
                    // cron expression is never parsed.
                    if (job.JobState_Code == JobStateCode.Disabled)
                    {
                        description = InfoBlock.Warning("Disabled");
                    }
                    else
                    {
                        // An unparseable schedule is reported in the description cell instead of
                        // throwing.
                        var cron = new SimpleCronExpression(config.CronSchedule);
                        if (cron.IsValid)
                        {
                            // Three lines: the job type with the schedule in words, the last run
                            // or "never", and the next time the schedule fires.
                            description = new SimplePageControl(
                                new Div($"{jobType} {cron.GetDescription()}"),
                                new Div("Last run: " + (WUtil.FormatUtcDateTime(job.LastRun_Date) ?? "never")),
                                new Div("Next run: " + WUtil.FormatUtcDateTime(cron.GetNextRunTime()))
                            );
                        }
                        else
                        {
                            description = InfoBlock.Error("Invalid chron expression: ", config.CronSchedule);
                        }
                    }
                }
                else if (job.Latest_Execution_Id != null)
                {
                    // Non-recurring jobs that have started link to the execution, and their
                    // description is the type plus the start time.
                    linkContent = new A(ExecutionInProgressPage.BuildUrl(job.Latest_Execution_Id.GetValueOrDefault()), job.Job_Name);
                    description = jobType + " at " + WUtil.FormatUtcDateTime(job.Latest_Execution_Start_Date);
                }
                else
                {
                    // Skips the row entirely, since the row is added only after the try/catch.
                    continue;
                }
            }
            catch (Exception ex)
            {
                // Any exception from configuration parsing or description building lands here,
                // keeping the job visible with the error message as its title.
                linkContent = new InfoBlock(job.Job_Name)
                {
                    Title = ex.Message,
                    BlockType = InfoBlockType.Error
                };
                description = null;
                // Gives the targeting cell below a configuration object to read, in place of the
                // one that failed.
                config = new JobConfiguration();
            }

            // Targeting shows "custom targeting" only for custom server targeting, followed by
            // buttons for each environment, server role and server name in the configuration.
            table.Rows.Add(
                new StyledTableRow(
                    linkContent,
                    new StyledTableCell(description),
                    new StyledTableCell(
                        new I("custom targeting")
                        {
                            Visible = config.ServerTargeting == JobServerTargeting.Custom
                        },
                        new InlineButtonContainer(
                            (from e in config.EnvironmentNames select new EnvironmentButtonLink(e)),
                            (from r in config.ServerRoleNames select new ServerRoleButtonLink(r)),
                            (from s in config.ServerNames select new ServerButtonLink(s))
                        )
                        {
                            Small = true
                        }
                    ),
                    new ActionButtonContainer(
                        new SmallDeleteButton(DeleteJobPage.BuildUrl(job.Job_Id))
                    )
                )
            );
        }

        // Only the header row remains when no job produced a row.
        if (table.Rows.Count == 1)
            table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no scheduled or recurring jobs.") { ColumnSpan = 4 }));

        // The create button opens job type selection in a modal, and the banner links back to the
        // job templates list.
        this.MainContent.Add(
            new OtterBanner("Upcoming & Recurring")
            {
              
                { "Jobs", ListJobTemplatesPage.BuildUrl() }
            },
            new ContentContainer(
                new TabsAndButtonContainer(
                    new JobTabs(this),
                    new MultiButtonLink(
                        new A(SelectJobTypePage.BuildUrl(), "Create Recurring Job").ToModalLink()
                    )
                ),
                new OnboardingUtil(this).CreateOnboardingControls(),
                new BorderBox(table)
            )
        );
    }
}
