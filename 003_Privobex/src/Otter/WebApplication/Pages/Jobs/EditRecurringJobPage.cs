/*
 * Renders a modal form for editing an existing recurring job, prefilled from its stored
 * configuration, and saves the changes when the user submits. The job is loaded by the JobId query
 * argument and turned into a JobConfiguration, which seeds each control. The submit callback reads
 * the controls back into that same configuration object, serializes it to XML and writes it to the
 * database with the job name and active state, then closes the modal. A missing job closes the
 * modal at once without building the form.
 */
using System.Linq;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;
using Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs;

[CanonicalUrl("/jobs/edit-recurring")]
[ModalPage]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
[PageTitle("Edit Recurring Job")]
internal sealed class EditRecurringJobPage : OtterSimplePage
{
    [QueryStringArgument]
    public int JobId { get; set; }

    public static string BuildUrl(int jobId) => OtterSimplePage.BuildUrlBase<EditRecurringJobPage>(Arg("JobId", jobId));
    protected override void CreateChildControls()
    {
        // If no job matches JobId, the modal closes and no controls are added.
        var job = DB.Jobs_GetJob(this.JobId);
        if (job == null)
        {
            this.CloseModalWindow();
            return;
        }

        var jobConfig = JobConfiguration.CreateFromJob(job);

        var ddlScript = new ScriptSelector
        {
            Required = true,
            SelectedScriptId = jobConfig.ScriptId,
            AutoPostBack = true,
        };

        // Custom server targeting is offered only when the saved script is a configuration script
        // or its name ends in ".otter". Because the value is taken from the saved configuration
        // while the controls are built, any other script turns it off.
        var scriptIsConfigScript = ddlScript.SelectedScriptId?.ItemType == Privobex.Extensibility.RaftRepositories.RaftItemType.ConfigurationScript
            || ddlScript.SelectedScriptId?.ItemName?.EndsWith(".otter") == true;

        var ctlServerTagets = new ServerTargetingEditor(jobConfig)
        {
            CustomTargetingEnabled = scriptIsConfigScript
        };

        var ctlSchedule = new RecurringScheduleEditor
        {
            CronExpressionValue = jobConfig.CronSchedule
        };

        var txtJobName = new AhTextInput
        {
            Required = true,
            Value = job.Job_Name
        };

        var txtVariables = new AhTextArea
        {
            Placeholder = "VariableName=value",
        };

        if (jobConfig?.Variables?.Any() == true)
        {
            // Variables are shown one per line as Key=Value. The submit callback parses the same
            // format back.
            txtVariables.Value = string.Join("\n", jobConfig.Variables.Select(v => v.Key + "=" + v.Value));
        }

        var chkSimulation = new AhCheckboxInput("Run in simulation mode.")
        {
            Checked = jobConfig.Simulation
        };

        var chkAsync = new AhCheckboxInput("Run against servers in parallel (asynchronously)")
        {
            Checked = jobConfig.Async
        };

        var chkActive = new AhCheckboxInput("This job is active")
        {
            Checked = job.JobState_Code != "D"
        };


        // On postback, only the fields set below are overwritten. Everything else in the
        // configuration loaded from the job is kept.
        var lnkSubmit = new PostBackButtonLink(
            "Update job",
            () =>
            {
                // Blank lines are skipped, and each line is split at its first '='. Keys are
                // trimmed and lose any leading '$'; values are trimmed and become empty when there
                // is no '='. For example, "$Foo = a=b" gives Foo → "a=b". Two lines with the same
                // key make ToDictionary throw.
                var variables = (txtVariables.Value ?? "").Split('\n')
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => new { t = t, pair = t.Trim() })
                    .Select(a => new { a, lines = a.t.Split(new[] { '=' }, 2) })
                    .Select(a => new { Key = a.lines[0].Trim().TrimStart('$'), Value = (a.lines.Length > 1 ? a.lines[1] : string.Empty).Trim() })
                    .ToDictionary(p => p.Key, p => p.Value);

                // WriteToInstance copies the targeting choices into the configuration that was
                // loaded from the job, instead of into a new instance.
                ctlServerTagets.WriteToInstance(jobConfig);
                jobConfig.ScriptId = ddlScript.SelectedScriptId;
                jobConfig.CronSchedule = ctlSchedule.CronExpressionValue;
                jobConfig.Simulation = chkSimulation.Checked;
                jobConfig.Async = chkAsync.Checked;
                jobConfig.Variables = variables;

                // The last argument is the reverse of the Active checkbox: a checked box sends No
                // and an unchecked one sends Yes. The saved job shows as active when its state
                // code is anything other than "D".
                DB.Jobs_UpdateRecurringJobConfiguration(
                    this.JobId,
                    txtJobName.Value,
                    Persistence.SerializeToPersistedObjectXml(jobConfig),
                    chkActive.Checked ? YNIndicator.No : YNIndicator.Yes
                );
                this.CloseModalWindow();
            }
        );

        // The Hideable hides the parallel-run checkbox while the server targeting list is set to
        // All.
        this.MainContent.Add(
            new SlimFormField("Job name:", txtJobName),
            new SlimFormField("Script to run:", ddlScript),
            ctlSchedule,
            ctlServerTagets,
            new SlimFormField("Variables:", txtVariables),
            new SlimFormField("Options:",
                new Div(chkSimulation),
                new Hideable(new Div(chkAsync))
                {
                    Hideable.HideIf(ctlServerTagets.ServerTargetsSelectList, JobServerTargeting.All.ToString())
                }
            ),
            new SlimFormField("Active:", chkActive),
            new ActionButtonContainer(lnkSubmit, new CloseModalButtonLink())
        );
    }
}
