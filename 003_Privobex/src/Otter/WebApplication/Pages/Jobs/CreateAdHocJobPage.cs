/*
 * Builds a modal page for starting a script item as either a one-off job or a recurring job,
 * optionally prefilled from an existing job. CreateChildControls loads the item and turns its
 * non-output parameters into typed prompts. It then builds the scheduling, targeting, variable and
 * option controls. A postback button's callback reads those controls into a new JobConfiguration,
 * serializes it and stores it as a recurring or non-recurring job. For non-recurring jobs it also
 * calls the execution dispatcher and redirects to the progress page.
 */
using System.Text.RegularExpressions;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs;

[CanonicalUrl("/jobs/create-job")]
[ModalPage]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
internal sealed class CreateAdHocJobPage : OtterSimplePage
{
    [RaftItemIdQueryStringArgument]
    public RaftItemId ScriptId { get; set; }
    [QueryStringArgument]
    public bool Recurring { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? JobId { get; set; }

    /// <summary>
    /// Produces a URL carrying the three query-string arguments that the properties above are bound
    /// from.
    /// </summary>
    public static string BuildUrl(RaftItemId scriptId, bool recurring, int? jobId = null)
    {
        return BuildUrlBase<CreateAdHocJobPage>(Arg("ScriptId", scriptId), Arg("Recurring", recurring), Arg("JobId", jobId));
    }

    protected override void CreateChildControls()
    {
        var scriptItem = Privobex.Otter.Rafts.RaftItems.GetItem(this.ScriptId);
        // A missing item shows an error and returns, so no form controls are rendered at all.
        if (!scriptItem.Exists)
        {
            this.MainContent.Add(InfoBox.Error($"{this.ScriptId} cannot be found."));
            return;
        }

        var scriptInfo = Scripting.GetScriptInfo(scriptItem.Item);
        var templateVariables = new List<TemplateVariable>();
        // Only Script items get parameter prompts; every other item type leaves templateVariables
        // empty.
        if (this.ScriptId.ItemType == RaftItemType.Script)
        {
            if (scriptInfo?.LoadError != null)
            {
                this.MainContent.Add(InfoBox.Error(scriptInfo.LoadError.Message));
                return;
            }

            // A non-null LoadError has already returned above, so this is reached only when
            // scriptInfo is null, and the message falls back to the fixed text.
            if (scriptInfo == null || scriptInfo.LoadError != null)
            {
                this.MainContent.Add(InfoBox.Error($"{this.ScriptId} had load errors: {scriptInfo?.LoadError?.Message ?? "couldn't load script info"}"));
                return;
            }

            // Warnings are shown but do not stop the form from being built.
            if (scriptInfo.LoadWarnings?.Any() == true)
            {
                this.MainContent.Add(InfoBox.Warning(
                    new H2("There were issues loading this script:"),
                    new Ul(scriptInfo.LoadWarnings.Select(e => new Li(e)))
                ));
            }

            // Parameters whose usage is Output are not user-supplied, so they are excluded from
            // the prompts.
            templateVariables.AddRange(scriptInfo.Parameters.Where(p => p.Usage != ScriptParameterUsage.Output).Select(TemplateVariable.FromScriptParameterInfo));
        }

        this.Title = this.Recurring ? "Create Recurring Job" : "Run Ad-hoc Job";

        Jobs_Extended jobInfo = null;
        JobConfiguration jobConfiguration = null;
        // When rerunning an existing job, its configuration prefills the variable prompts and
        // server targeting, and the button reads "Rerun Job".
        if (this.JobId != null)
        {
            jobInfo = DB.Jobs_GetJob(this.JobId);
            jobConfiguration = JobConfiguration.CreateFromJob(jobInfo);
        }

        // For example, a Script named "deploy.otter" enables custom targeting, while "deploy.ps1"
        // does not; any ParameterizedScript always enables it.
        var supportsCustomTargeting = this.ScriptId.ItemType == RaftItemType.ParameterizedScript ||
            (this.ScriptId.ItemType == RaftItemType.Script && this.ScriptId.ItemName.EndsWith(".otter"));

        var ctlVariables = new VariablePrompts(templateVariables, jobConfiguration?.Variables, new VariableTemplateContext());
        var ctlServerTagets = new ServerTargetingEditor(jobConfiguration)
        {
            CustomTargetingEnabled = supportsCustomTargeting
        };

        // Exactly one of the two schedule controls is visible, chosen by Recurring.
        var ctlRunOnceSchedule = new RunOnceScheduleSelector
        {
            Visible = !this.Recurring
        };

        var ctlSchedule = new RecurringScheduleEditor
        {
            Visible = this.Recurring
        };

        var txtJobName = new AhTextInput
        {
            Placeholder = "Run «script name»"
        };

        var txtVariables = new AhTextArea
        {
            Placeholder = "VariableName=value"
        };

        // Prefills the text area with one "Key=Value" line per variable from the job being rerun.
        if (jobConfiguration?.Variables?.Any() == true)
        {
            txtVariables.Value = string.Join("\n", jobConfiguration.Variables.Select(v => $"{v.Key}={v.Value}"));
        }

        var chkSimulation = new AhCheckboxInput("Run in simulation mode.");
        var chkAsync = new AhCheckboxInput("Run against servers in parallel (asynchronously)");
        // This flag decides both whether the free-text variables field is shown and which source
        // the save callback reads variables from: the text area, or the typed prompts.
        var showTextVariables = this.Recurring || jobConfiguration?.Variables?.Any() == true;

        var btnSave = new PostBackButtonLink(
            text: jobInfo == null ? "Create Job" : "Rerun Job",
            callback: () =>
            {
                var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Each non-blank line is split at its first '=' only. For example, "  $Env =
                // prod=1 " gives key "Env" and value "prod=1", and a line "Flag" gives an empty
                // value. Keys are case-insensitive, so a later duplicate overwrites an earlier
                // one.
                foreach (var line in Regex.Split(txtVariables.Value ?? string.Empty, @"\r?\n"))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        var parts = line.Trim().Split(['='], 2);
                        variables[parts[0].Trim().TrimStart('$')] = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                    }
                }

                // This local shadows the prefill configuration, so the saved job reflects only the
                // current state of the controls.
                var jobConfiguration = new JobConfiguration
                {
                    Simulation = chkSimulation.Checked,
                    Async = chkAsync.Checked,
                    JobType = JobType.Orchestration,
                    ScriptId = this.ScriptId,
                    Variables = showTextVariables
                        ? variables
                        : ctlVariables.GetVariableValues(),
                    CronSchedule = this.Recurring ? ctlSchedule.CronExpressionValue : null,
                };

                // Copies the selected targeting onto the configuration before it is serialized, so
                // the stored XML includes it.
                ctlServerTagets.WriteToInstance(jobConfiguration);

                if (this.Recurring)
                {
                    // A blank name box falls back to "Run " followed by the scoped script id.
                    var jobId = DB.Jobs_CreateRecurringJob(
                        Job_Name: AH.CoalesceString(txtJobName.Value, "Run " + ScriptId.ToScopedString()),
                        Job_Configuration: Persistence.SerializeToPersistedObjectXml(jobConfiguration)
                    );

                    this.CloseModalWindow(ListJobsPage.BuildUrl());
                }
                else
                {
                    // The start date is converted to UTC before storage, and the creator is
                    // recorded from the current user context when available.
                    var jobId = DB.Jobs_CreateNonRecurringJob(
                        Job_Name: this.ScriptId.ToScopedString(),
                        Job_Configuration: Persistence.SerializeToPersistedObjectXml(jobConfiguration),
                        Execution_Id: null,
                        Start_Date: ctlRunOnceSchedule.StartDate?.ToUniversalTime(),
                        CreatedBy_User_Name: UserContext.Current?.UserInfo?.Name
                    );

                    // Invokes the dispatcher after the job row exists, so the new job is in the
                    // database when the dispatcher runs.
                    OtterServiceMessenger.RunExecuter("Execution Dispatcher", null);

                    // Opens the execution progress page for the new job, with the completed-jobs
                    // list as its link target.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(jobId.Value, ListCompletedJobsPage.BuildUrl()));
                }
            }
        );

        // The parallel-execution option is hidden when the server target list is set to
        // Everything. The simulation option is shown only for one-off jobs.
        AhControls.Add(
            this.MainContent,
            new OnboardingUtil(this).CreateOnboardingControls(),
            new SlimFormField("Job name:", txtJobName) { Visible = this.Recurring },
            new SlimFormField("Script to run:", this.ScriptId.ToScopedString()),
            ctlRunOnceSchedule,
            ctlSchedule,
            ctlServerTagets,
            new SlimFormField("Variables:", txtVariables) { Visible = showTextVariables },
            ctlVariables,
            new SlimFormField("Options:",
                new Div(chkSimulation) { Visible = !this.Recurring},
                new Hideable(new Div(chkAsync))
                    .Add(Hideable.HideIf(ctlServerTagets.ServerTargetsSelectList, JobServerTargeting.Everything.ToString()))
            ),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Holds one input control per distinct variable name, keyed case-insensitively, so that values
    /// can be read back on save.
    /// </summary>
    private sealed class VariablePrompts : SimplePageControl
    {
        private readonly Dictionary<string, VariableTemplateInput> variableValues = new(StringComparer.OrdinalIgnoreCase);

        public VariablePrompts(IEnumerable<TemplateVariable> variables, Dictionary<string, string> selectedValues, VariableTemplateContext context)
        {
            foreach (var v in variables)
            {
                // When names repeat, the first occurrence wins and later ones are skipped.
                if (!variableValues.ContainsKey(v.Name))
                {
                    // A value from the job being rerun replaces the template's own initial value
                    // before the input is created.
                    v.InitialValue = selectedValues?.GetValueOrDefault(v.Name) ?? v.InitialValue;
                    var input = v.Type.CreateInput(v, context);
                    this.Controls.Add(input);
                    variableValues.Add(v.Name, input);
                }
            }
        }

        /// <summary>
        /// Returns only the inputs that have a non-empty value, so untouched prompts are left out
        /// of the job's variables.
        /// </summary>
        public Dictionary<string, string> GetVariableValues()
        {
            return this.variableValues
                .Where(k => !string.IsNullOrEmpty(k.Value.Value))
                .ToDictionary(v => v.Key, v => v.Value.Value!, StringComparer.OrdinalIgnoreCase);
        }
    }
}
