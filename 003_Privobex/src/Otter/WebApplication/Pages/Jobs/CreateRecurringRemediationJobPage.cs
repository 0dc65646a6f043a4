/*
 * Shows a modal form for creating a recurring drift remediation job from a name, a recurring
 * schedule and server targeting, after first checking that the license allows drift remediation.
 * On postback the schedule's cron expression and the targeting are combined into a new job
 * configuration. That configuration is stored serialized as a recurring job, and the modal closes
 * to the jobs list.
 */
using Privobex.ExecutionEngine;
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [CanonicalUrl("/jobs/create-remediating-recurring")]
    [ModalPage]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    [PageTitle("Create Recurring Remediation Job")]
    sealed class CreateRecurringRemediationJobPage : OtterSimplePage
    {
        public static string BuildUrl() => BuildUrlBase<CreateRecurringRemediationJobPage>();

        protected override void CreateChildControls()
        {
            // Without drift support the form is replaced by an error and a close button, so no job
            // can be created from this page.
            if (!Licensing.LicensingInformation.ConfigurationDriftSupported)
            {
                MainContent.Add(
                    InfoBox.Error("Otter Basic does not support drift remediation jobs."),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;
            }
            // Custom targeting is turned off, so only the editor's standard targeting choices
            // apply.
            var ctlServerTagets = new ServerTargetingEditor()
            {
                CustomTargetingEnabled = false
            };

            var ctlSchedule = new RecurringScheduleEditor();
            var txtJobName = new AhTextInput()
            {
                Placeholder = "e.g. Daily Test Remediation",
                Required = true,
            };

            var saveJobButton = new PostBackButtonLink("Create job", () =>
            {
                // The configuration starts with only the async flag, the job type and the cron
                // text; the editor adds the targeting next.
                var jobConfig = new JobConfiguration
                {
                    Async = true,
                    JobType = JobType.RemediateDrift,
                    CronSchedule = ctlSchedule.CronExpressionValue,
                };

                ctlServerTagets.WriteToInstance(jobConfig);

                // The name typed into the required input becomes the job name, and the
                // configuration is stored as serialized XML.
                var id = DB.Jobs_CreateRecurringJob(
                    Job_Name: txtJobName.Value,
                    Job_Configuration: Persistence.SerializeToPersistedObjectXml(jobConfig)
                );
                this.CloseModalWindow(ListJobsPage.BuildUrl());
            });

            MainContent.Add(
                new SlimFormField("Job name:", txtJobName),
                ctlSchedule,
                ctlServerTagets,

                new ActionButtonContainer(
                    saveJobButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
