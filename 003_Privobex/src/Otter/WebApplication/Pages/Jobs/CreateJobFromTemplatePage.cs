/*
 * Renders a modal form that creates a one-off job from a job template, or reruns an earlier job
 * when a job id is given. The form lets the user fill in template variables and a start time, and
 * also targeting and arguments where the template's usage flags allow it. CreateChildControls
 * loads the template and prefers the source job's configuration over the template's. It then
 * builds the inputs and wires a postback action that writes the form values into that
 * configuration, stores it serialized with a new job record, wakes the execution dispatcher and
 * redirects to the execution view. VariablePrompts turns the template's variable list into inputs
 * and later collects their non-empty values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Extensibility.Configurations;
using Privobex.Otter.Extensibility.Operations;
using Privobex.Otter.Extensions;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [PageTitle("Create Job from Template")]
    [CanonicalUrl("/jobs/from-template")]
    [ModalPage]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class CreateJobFromTemplatePage : OtterSimplePage
    {
        /// <summary>
        /// Identifies the template to load; required, unlike JobId.
        /// </summary>
        [RaftItemIdQueryStringArgument]
        public RaftItemId JobTemplateId { get; set; }
        /// <summary>
        /// When set, the page acts as a rerun: the earlier job's configuration seeds the form and
        /// the button reads "Rerun Job".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? JobId { get; set; }

        /// <summary>
        /// Builds the page address with the template id and the optional source job id as query
        /// arguments.
        /// </summary>
        public static string BuildUrl(RaftItemId jobTemplateId, int? jobId = null)
        {
            return BuildUrlBase<CreateJobFromTemplatePage>(Arg(nameof(JobTemplateId), jobTemplateId), Arg(nameof(JobId), jobId));
        }
        protected override void CreateChildControls()
        {
            var templateInfo = JobTemplate.LoadFromRaft(this.JobTemplateId);
            var template = templateInfo.JobTemplate;
            // A missing template, or one not flagged for autonomous use, closes the modal without
            // rendering anything.
            if (template == null || !template.TemplateUsage.HasFlag(JobTemplateUsage.Autonomous))
            {
                this.CloseModalWindow();
                return;
            }

            Jobs_Extended sourceJob = null;
            JobConfiguration jobConfig = null;
            if (this.JobId != null)
            {
                // For a rerun the configuration comes from the stored job, so its earlier
                // targeting, arguments and variable values reappear in the form.
                sourceJob = DB.Jobs_GetJob(this.JobId);
                jobConfig = JobConfiguration.CreateFromJob(sourceJob);
            }

            // The script language is read from whichever configuration is in effect. It decides
            // whether custom targeting is offered and whether the arguments section shows, and
            // both of those checks allow for a null language.
            var targetScriptLang = Scripting.GetScriptInfo((jobConfig ?? template.JobConfiguration).ScriptId).Language;

            // Variable definitions always come from the template; only their starting values come
            // from the source job.
            var ctlVariables = new VariablePrompts(template.JobVariables, jobConfig?.Variables, new VariableTemplateContext());
            // The editor is always created so the postback handler can read it, but it is shown
            // only for templates that allow server selection; otherwise the read-only targeting
            // view below stands in.
            var ctlTargeting = new ServerTargetingEditor(jobConfig ?? template.JobConfiguration)
            {
                CustomTargetingEnabled = targetScriptLang?.LanguageName == "OtterScript",
                Visible = template.TemplateUsage.HasFlag(JobTemplateUsage.WithServerSelection)
            };
            var ctlRunOnceSchedule = new RunOnceScheduleSelector();
            var txtJobName = new AhTextInput()
            {
                Placeholder = $"Run " + RaftItemLoadResults.GetScriptDisplayName(template.JobConfiguration.ScriptId)
            };
            var txtJobArguments = new AhTextInput()
            {
                Placeholder = "none",
                Value = (jobConfig ?? template.JobConfiguration).Arguments
            };

            var createJobActionLink = new PostBackButtonLink(sourceJob == null ? "Create Job" : "Rerun Job", () =>
            {
                // The job is built from the source job's configuration when present, else the template's;
                // the targeting, arguments and variables entered on the form are then applied.
                var config = jobConfig ?? template.JobConfiguration;
                // Each form value is copied only when the template's flags let the user change it,
                // so a hidden input never overrides the configuration.
                if (template.TemplateUsage.HasFlag(JobTemplateUsage.WithServerSelection))
                    ctlTargeting.WriteToInstance(config);
                if (template.TemplateUsage.HasFlag(JobTemplateUsage.WithArguments))
                    config.Arguments = txtJobArguments.Value;

                // Variables are replaced as a whole by the entered values, and blanks are dropped
                // by GetVariableValues rather than kept as empty strings.
                config.Variables = ctlVariables.GetVariableValues();

                // The template's scoped name serves both as the job name and as the triggering
                // template. The start date is converted to UTC when one was chosen and passed as
                // null otherwise.
                var id = DB.Jobs_CreateNonRecurringJob(
                    Job_Name: templateInfo.ScopedName,
                    Job_Configuration: Persistence.SerializeToPersistedObjectXml(config),
                    TriggeredByTemplate_Name: templateInfo.ScopedName,
                    Start_Date: ctlRunOnceSchedule.StartDate?.ToUniversalTime(),
                    CreatedBy_User_Name: UserContext.Current?.UserInfo?.Name
                );

                // Ensure the job runs
                OtterServiceMessenger.RunExecuter("Execution Dispatcher");

                // The new job id is read with Value. The user lands on the execution progress
                // page, whose return link points at the completed jobs list.
                this.CloseModalWindow(Executions.ExecutionInProgressPage.BuildUrl(id.Value, ListCompletedJobsPage.BuildUrl()));

            });

            var onboardingUtil = new OnboardingUtil(this);
            base.MainContent.Add(
                onboardingUtil.CreateOnboardingControls(),

                new SlimFormField("Template name:", templateInfo.ScopedName),

                new SlimFormField("Description:", templateInfo.JobTemplate.Description)
                {
                    Visible = !string.IsNullOrEmpty(templateInfo.JobTemplate.Description)
                },
                new SlimFormField("Script to run:", (jobConfig ?? template.JobConfiguration).ScriptId.ItemName),
                new SimplePageControl(
                    new SlimFormField("Arguments:", txtJobArguments)
                    {
                        Visible = template.TemplateUsage.HasFlag(JobTemplateUsage.WithArguments)
                    },
                    new SlimFormField("Arguments:", txtJobArguments.Value)
                    {
                        Visible = !template.TemplateUsage.HasFlag(JobTemplateUsage.WithArguments)
                    }
                )
                {
                    // The whole arguments block appears only when the script language accepts
                    // command-line arguments. Inside it exactly one of the two fields is visible:
                    // editable when the template allows argument changes, read-only text
                    // otherwise.
                    Visible = targetScriptLang != null && targetScriptLang.ParameterUsage.HasFlag(ScriptParameterUsage.CliArguments)
                },
                ctlRunOnceSchedule,

                ctlTargeting,
                new ServerTargetingView(jobConfig ?? template.JobConfiguration, false)
                {
                    Visible = !template.TemplateUsage.HasFlag(JobTemplateUsage.WithServerSelection)
                },

                ctlVariables,

                new ActionButtonContainer(
                    createJobActionLink,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Holds one input per distinct template variable name and maps the inputs back to a
        /// name/value dictionary on postback.
        /// </summary>
        private sealed class VariablePrompts : SimplePageControl
        {
            /// <summary>
            /// Keys compare case-insensitively, so "Env" and "env" share one input.
            /// </summary>
            private readonly Dictionary<string, VariableTemplateInput> variableValues = new Dictionary<string, VariableTemplateInput>(StringComparer.OrdinalIgnoreCase);
            public VariablePrompts(IEnumerable<TemplateVariable> variables, Dictionary<string, string> selectedValues, VariableTemplateContext context)
            {
                foreach (var v in variables)
                {
                    // Only the first occurrence of a name gets an input; for example, variables
                    // "Env" then "ENV" produce a single input, built for "Env".
                    if (!this.variableValues.ContainsKey(v.Name))
                    {
                        // A previously chosen value is pushed into the variable's InitialValue
                        // before its input is built, so the input starts with that value.
                        if (selectedValues?.ContainsKey(v.Name) == true)
                            v.InitialValue = selectedValues[v.Name];

                        // The variable's type decides which input control is created; the same
                        // control is both rendered and kept for reading back.
                        var ctlInput = v.Type.CreateInput(v, context);
                        this.Controls.Add(ctlInput);
                        this.variableValues.Add(v.Name, ctlInput);
                    }
                }
            }
            public Dictionary<string, string> GetVariableValues()
            {
                // Null or empty values are left out, so a variable the user cleared is absent from
                // the result rather than present as "".
                return this.variableValues
                    .Select(v => new { Key = v.Key, Value = v.Value.Value })
                    .Where(k => !string.IsNullOrEmpty(k.Value))
                    .ToDictionary(v => v.Key, v => v.Value);
            }
        }
    }
}
