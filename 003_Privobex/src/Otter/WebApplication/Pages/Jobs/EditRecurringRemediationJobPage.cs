/*
 * Renders a modal form for editing a recurring drift-remediation job's name, schedule and server
 * targeting. On submit, it saves a newly built configuration and returns to the job list.
 */
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs;

[CanonicalUrl("/jobs/edit-remediating-recurring")]
[ModalPage]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
[PageTitle("Edit Recurring Remediation Job")]
internal sealed class EditRecurringRemediationJobPage : OtterSimplePage
{
    [QueryStringArgument]
    public int? JobId { get; set; }

    public static string BuildUrl(int jobId) => OtterSimplePage.BuildUrlBase<EditRecurringRemediationJobPage>(Arg("JobId", jobId));

    protected override void CreateChildControls()
    {
        var job = DB.Jobs_GetJob(this.JobId);
        if (job == null)
        {
            this.CloseModalWindow();
            return;
        }

        var jobConfig = JobConfiguration.CreateFromJob(job);

        // Custom targeting is always off for remediation jobs.
        var ctlServerTagets = new ServerTargetingEditor(jobConfig)
        {
            CustomTargetingEnabled = false
        };

        var ctlSchedule = new RecurringScheduleEditor
        {
            CronExpressionValue = jobConfig.CronSchedule
        };

        var txtJobName = new AhTextInput
        {
            Placeholder = "e.g. Daily Test Remediation",
            Required = true,
            Value = job.Job_Name
        };

        var lnkSubmit = new PostBackButtonLink(
            "Update job",
            () =>
            {
                // The configuration is built from scratch rather than from the stored one. Only
                // Async, JobType, CronSchedule and the targeting written below are saved.
                var config = new JobConfiguration
                {
                    Async = true,
                    JobType = JobType.RemediateDrift,
                    CronSchedule = ctlSchedule.CronExpressionValue
                };
                ctlServerTagets.WriteToInstance(config);

                // A null fourth argument is passed here, unlike on the recurring job page, which
                // sends an active indicator.
                DB.Jobs_UpdateRecurringJobConfiguration(
                    this.JobId,
                    txtJobName.Value,
                    Persistence.SerializeToPersistedObjectXml(config),
                    null
                );
                // Closing the modal sends the user to the job list.
                this.CloseModalWindow(ListJobsPage.BuildUrl());
            }
        );

        this.MainContent.Add(
            new SlimFormField("Job name:", txtJobName),
            ctlSchedule,
            ctlServerTagets,
            new ActionButtonContainer(lnkSubmit, new CloseModalButtonLink())
        );
    }
}
