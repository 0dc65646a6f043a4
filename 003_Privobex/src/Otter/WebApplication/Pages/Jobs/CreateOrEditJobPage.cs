/*
 * Shows a modal form that creates a new job of the requested type or edits an existing one. The
 * job is either run once at a start time or attached to a schedule. CreateChildControls reads the
 * optional existing job, template and schedule list, and builds the form controls. It also wires a
 * postback save handler that writes the job, its state and its variables inside one transaction.
 * The save handler then closes the modal or moves to the execution progress page. The query string
 * drives everything: JobId selects edit mode, JobTemplateId pre-fills from a template, and
 * Scheduled swaps the start-time and simulation fields for a schedule picker.
 */
using System;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.DB.Outputs;
using static Privobex.Otter.Data.Domains;
using Privobex.Otter.Jobs;
using Privobex.Otter.Variables;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Jobs;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Plans;
using Privobex.Otter.WebApplication.Pages.Schedules;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [CanonicalUrl("/jobs/edit")]
    [ModalPage(MinimumWidth = 680, MinimumHeight = 500)]
    [PageTitle("Create Job")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class CreateOrEditJobPage : OtterSimplePageBase
    {
        /// <summary>
        /// Required job type code; BuildUrl validates it before putting it in a URL.
        /// </summary>
        [QueryStringArgument]
        public string JobType { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool Scheduled { get; set; }

        /// <summary>
        /// When set, the page edits this job; when absent, saving creates a new job.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? JobId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string SelectedPlan { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? JobTemplateId { get; set; }

        /// <summary>
        /// Each Arg name is taken from the matching property above, so the query string binds back
        /// to those properties when the page loads.
        /// </summary>
        public static string BuildUrl(string jobType, bool? scheduled = null, int? jobId = null, string selectedPlan = null, int? jobTemplateId = null)
        {
            JobTypeCode.Validate(jobType);
            return BuildUrl<CreateOrEditJobPage>(
                Arg(nameof(JobType), jobType),
                Arg(nameof(Scheduled), scheduled),
                Arg(nameof(JobId), jobId),
                Arg(nameof(SelectedPlan),selectedPlan),
                Arg(nameof(JobTemplateId),jobTemplateId)
            );
        }

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            this.IncludeClientResource(Web.ClientResources.PrivobexLibCR.select2);
        }

        protected override void CreateChildControls()
        {
            // A template is loaded only when a template id was passed.
            var template = JobTemplateId != null ? JobTemplate.GetJobTemplate(JobTemplateId.Value) : null;
#pragma warning disable CS0618 // Type or member is obsolete
            var jobData = DB.Jobs_GetJob(JobId);
#pragma warning restore CS0618 // Type or member is obsolete
            // job is null when the result has no row, which is the create path.
            var job = jobData.Jobs_Extended.FirstOrDefault();
            // An existing job that has a schedule always opens in scheduled mode, whatever the
            // query string says.
            if (job != null && job.Schedule_Id != null)
                Scheduled = true;

            if (job != null)
                this.Title = "Edit " + job.Job_Name + " Job";
            // When both a job and a template are present, the template title wins because it is
            // assigned last.
            if (template != null)
                this.Title = "Create Job From " + template.TemplateName + " Template";

            var schedules = DB.Schedules_GetSchedules(false);

            if(Scheduled && schedules.Count == 0)
            {
                // Without any schedule there is nothing to pick, so the user is sent to create
                // one, with a return URL leading back to this page with the same type, schedule
                // flag and job id.
                this.RedirectAndCompleteRequest(Schedules.CreateOrUpdateSchedulePage.BuildUrl(returnUrl: CreateOrEditJobPage.BuildUrl(JobType, scheduled: Scheduled, jobId: JobId)));
                return;
            }

            // Preselects the existing job's schedule; on create no item matches, so none is
            // selected.
            var ddlSchedules = new SelectList(schedules.Select(s => new SelectListItem(s.Schedule_Name, s.Schedule_Id.ToString(), job?.Schedule_Id == s.Schedule_Id)));

            // Form input comes from the template first, then the existing job data, else only the
            // plan name from the query string.
            var ctlJobControls = new CreateJobControls(template != null ? new CreateJobControlsInput(template) : job != null ? new CreateJobControlsInput(jobData) : new CreateJobControlsInput(SelectedPlan), JobType);
            if(ctlJobControls.PlanNames.Count == 0)
            {
                string url =
                    this.JobType == JobTypeCode.Configuration ? ConfigurationPlansOverviewPage.BuildUrl()
                    : OrchestrationPlansOverviewPage.BuildUrl();

                // The link targets _parent so the plans page opens outside the modal; the form is
                // never built in this case.
                this.MainContent.Add(
                    InfoBox.Warning($"There are no {JobTypeCode.GetName(this.JobType)} plans configured in Otter. Visit the ",
                        new A(url, "Plans page") { Target = "_parent" }, " to create one."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // Defaults to the job's start date or now, shown in local time; it is converted back
            // to UTC on save.
            var ddlStartTime = new DateTimePicker {
                Value = (job?.Start_Date ?? DateTime.UtcNow).ToLocalTime()
            };

            var chkSimulation = new SimpleCheckBox
            {
                Text = "Simulation only; do not modify any servers",
                Checked = job?.Simulation_Indicator ?? YNIndicator.No
            };

            // The Active checkbox appears for scheduled jobs and for jobs that are disabled or
            // faulted.
            var activeVisible = this.Scheduled || job?.JobState_Code == JobStateCode.Disabled || job?.JobState_Code == JobStateCode.Faulted;

            // For a new job both comparisons against null are true, so the box starts checked.
            bool activeInitiallyChecked = job?.JobState_Code != JobStateCode.Disabled && job?.JobState_Code != JobStateCode.Faulted;
            var chkActive = new SimpleCheckBox
            {
                Text = "This job is active",
                Checked = activeInitiallyChecked
            };

            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false,
            };

            var txtVariables = new JobVariablesEditor()
            {
                Variables = template?.Variables
            };
            // Maps variable names without their leading '$' to ids, ignoring case; two names equal
            // after trimming would make Add throw.
            var existingJobVariables = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (JobId != null)
            {
                var jobVariables = OtterVariable.GetVariablesForScope(null, null, null, jobId: JobId);
                // Existing job variables replace any template variables in the editor.
                txtVariables.Variables = jobVariables.ToDictionary(v => v.Name.ToString(), v => v.Value.ToString());

                foreach(var variable in jobVariables)
                {
                    existingJobVariables.Add(variable.Name.ToString().TrimStart('$'), variable.Id);
                }
            }

            // Runs on postback; any exception, including the ones thrown deliberately below, is
            // shown in the error box instead of closing the modal.
            var saveLink = new PostBackButtonLink(job != null ? "Save Job" : "Create Job", () => {
                try
                {
                    // Configuration jobs may be saved with no plan; orchestration jobs may not.
                    if (ctlJobControls.Plan == null && this.JobType == JobTypeCode.Orchestration) throw new InvalidOperationException("Plan is required.");

                    int jobId;
                    int? executionId = null;

                    using (var context = new Context())
                    {
                        context.BeginTransaction();

                        // The raft is matched by the plan's raft name, ignoring case; First throws
                        // when none matches, and the error box then shows that message.
                        var raft = this.JobType == JobTypeCode.Orchestration ? context.Rafts_GetRafts().First(r => string.Equals(r.Raft_Name, ctlJobControls.Plan.RaftName, StringComparison.OrdinalIgnoreCase)) : null;

                        if (this.JobId != null)
                        {
                            jobId = this.JobId.Value;
                            // On edit, only plan, raft, schedule, name and raft environment are
                            // passed; start time, simulation and targets are not sent.
                            context.Jobs_UpdateRecurringJob(
                                jobId,
                                ctlJobControls.Plan?.Name,
                                raft?.Raft_Id,
                                this.Scheduled ? (ddlSchedules.SelectedValue).ParseInt() : null,
                                ctlJobControls.JobName,
                                null,
                                null,
                                ctlJobControls.Plan?.RaftEnvironment
                                );
                        }
                        else
                        {
                            // A one-off job runs at once when its start time is at or before now.
                            // For example, a start of 10:00 UTC saved at 10:05 gives run = true. A
                            // null start time compares false, so the job stays pending.
                            bool run = false;
                            if (!this.Scheduled)
                            {
                                var startTime = ddlStartTime.Value?.ToUniversalTime();
                                if (startTime <= DateTime.UtcNow)
                                    run = true;
                            }

                            // Scheduled jobs get no start time and always simulation No; the
                            // initial state is Running only when an execution is created below.
                            jobId = context.Jobs_CreateJob(
                                this.JobType,
                                ctlJobControls.Plan?.Name,
                                raft?.Raft_Id,
                                this.Scheduled ? (ddlSchedules.SelectedValue).ParseInt() : null,
                                ctlJobControls.JobName,
                                ctlJobControls.JobTargetCode,
                                this.Scheduled ? null : ddlStartTime.Value?.ToUniversalTime(),
                                this.Scheduled ? YNIndicator.No : chkSimulation.Checked,
                                ctlJobControls.ServerIdsCsv,
                                ctlJobControls.ServerRoleIdsCsv,
                                ctlJobControls.EnvironmentIdsCsv,
                                JobTemplateId,
                                run ? JobStateCode.Running : JobStateCode.Pending,
                                ctlJobControls.Plan?.RaftEnvironment
                                ).Value;

                            if (run)
                            {
                                // The execution is created in the same transaction, so it is
                                // committed together with the job.
                                executionId = context.Executions_CreateExecution(
                                    ExecutionMode.ExecutionOnly,
                                    null,
                                    jobId: jobId,
                                    simulation: this.Scheduled ? YNIndicator.No : chkSimulation.Checked
                                );
                            }
                        }

                        // The state is written only when the checkbox was shown and toggled. For
                        // example, a faulted job starts unchecked; checking it sets Pending, and
                        // unchecking an active one sets Disabled.
                        if (activeVisible && activeInitiallyChecked != chkActive.Checked)
                            context.Executions_UpdateJobState(jobId, chkActive.Checked ? JobStateCode.Pending : JobStateCode.Disabled);

                        // All previous job variables are deleted and then recreated from the
                        // editor, so entries removed in the editor disappear.
                        foreach (var variable in existingJobVariables)
                        {
                            context.Variables_DeleteVariable(existingJobVariables[variable.Key]);
                        }

                        foreach (var variable in txtVariables.Variables)
                        {
                            // Entries for which Parse returns null are skipped.
                            var variableInput = VariableInputData.Parse(variable.Key, variable.Value);
                            if (variableInput != null)
                                context.Variables_CreateOrUpdateVariable(variableInput.Name.Name, variableInput.VariableTypeCode, variableInput.Value, null, null, null, jobId, false, false);
                        }

                        context.CommitTransaction();
                    }

                    // With no execution the modal simply closes; otherwise the dispatcher is
                    // started so the new execution is picked up, and the modal moves to its
                    // progress page.
                    if (executionId == null)
                        this.CloseModalWindow(true);
                    else
                    {
                        OtterService.RunExecuter("Execution Dispatcher");
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId.Value));
                    }
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("An error occurred saving the job: " + ex.Message));
                }
            });

            // Offered only for orchestration jobs not already built from a template, carrying the
            // current schedule flag and plan.
            var selectTemplateLink = new ButtonLink(SelectJobTemplatePage.BuildUrl(Scheduled, SelectedPlan), "Populate from Template") { Class = "button solid purple", Visible = JobTemplateId == null && this.JobType == JobTypeCode.Orchestration };

            // Field visibility mirrors the save logic: schedule only when scheduled, start time
            // and simulation only when not, variables only for orchestration.
            this.MainContent.Add(
                ctlError,
                new SlimFormField("Schedule:", new SimpleHtml.Div(ddlSchedules) { Style = "width: 80%; display: inline-block;" }, " ",
                    new SimpleHtml.A(CreateOrUpdateSchedulePage.BuildUrl(returnUrl: CreateOrEditJobPage.BuildUrl(JobType, scheduled: Scheduled, jobId: JobId)), "create...")) { Visible = Scheduled },
                ctlJobControls,
                new SlimFormField("Start time:", ddlStartTime) { Visible = !Scheduled },
                new SlimFormField("Simulation:", chkSimulation) { Visible = !Scheduled },
                new SlimFormField("Variables:", txtVariables) { Visible = this.JobType == JobTypeCode.Orchestration, HelpText = JobVariablesEditor.HelpText },
                new SlimFormField("Active:", chkActive) { Visible = activeVisible },
                new ActionButtonContainer(
                    selectTemplateLink,
                    saveLink,
                    new CloseModalButtonLink()
                    )
            );
        }
    }
}
