/*
 * Renders the overview of one job template being edited, built from the working copy exposed by
 * the base editor page. CreateChildControls first confirms the template can be loaded from the
 * raft, then has separate methods fill six id-bearing divs: an unsaved/validation warning and five
 * panels. Each panel's edit link opens a modal, and when the modal closes Update re-renders that
 * panel together with the warning div. The warning div gets a data-unsaved attribute when
 * validation reports anything or a saved template's working copy changed, and an onbeforeunload
 * script reads it to ask before leaving. Committing writes the working JSON to the raft item and
 * deletes the working file; DeleteVariable removes one variable by index through an Ajax call.
 */
using System.IO;
using System.Linq;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Serialization;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;

[PageTitle("Edit Job Template")]
[CanonicalUrl("/jobs/templates/template")]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
internal sealed class JobTemplateOverviewPage : JobTemplateEditorPage
{
    /// <summary>
    /// IsIdRequired is set because this div's ID is written into the onbeforeunload script, which
    /// finds the div by that ID.
    /// </summary>
    private readonly Div divUnsavedWarning = new() { IsIdRequired = true };
    /// <summary>
    /// The panel divs are passed to Update as partial-render targets when their edit modals close.
    /// </summary>
    private readonly Div divTemplateDetails = new() { IsIdRequired = true };
    private readonly Div divArguments = new() { IsIdRequired = true };
    private readonly Div divServerTargeting = new() { IsIdRequired = true };
    private readonly Div divUsageRestrictions = new() { IsIdRequired = true };
    private readonly Div divVariables = new() { IsIdRequired = true };

    /// <summary>
    /// Encodes the template id as the TemplateId argument, the same id every other editor page link
    /// on this page is built from.
    /// </summary>
    public static string BuildUrl(RaftItemId templateId) => BuildUrlBase<JobTemplateOverviewPage>(Arg("TemplateId", templateId));

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
    }

    protected override void CreateChildControls()
    {
        // A null JobTemplate ends the request with an argument error instead of rendering empty
        // panels.
        var loadResults = Privobex.Otter.Jobs.JobTemplate.LoadFromRaft(this.TemplateId);
        if (loadResults.JobTemplate is null)
            throw new HttpArgumentException(nameof(this.TemplateId), "Not found");

        var template = loadResults.JobTemplate;

        // Each call only fills its own div. The divs are placed into MainContent below in a
        // different order, with server targeting and usage restrictions side by side.
        this.CreateUnsavedWarning();
        this.CreateTemplateDetails();
        this.CreateArguments();
        this.CreateServerTargeting();
        this.CreateUsageRestrictions();
        this.CreateVariables();

        // The prompt is skipped when any element named __AhTrigger is present or the warning div
        // lacks data-unsaved. Otherwise preventDefault plus an empty returnValue makes the browser
        // show its leave-page confirmation.
        this.HeadContent.Add(new RenderClientScriptDelegator(w => w.WriteLine(
            // add confirmation for closing the page without saving
            "window.onbeforeunload = function(e) {" +
            "if (document.getElementsByName('__AhTrigger').length) return;" +
            $"var el = document.getElementById('{this.divUnsavedWarning.ID}'); " +
            "if (!el || !el.getAttribute('data-unsaved')) return;" +
            "e.preventDefault();" +
            "e.returnValue = '';" +
            "};")));

        this.MainContent.Add(
            this.CreatePageBanner(),
            new AhHiddenInput("thousand"),
            new ContentContainer(
                new OnboardingUtil(this).CreateOnboardingControls(),
                this.divUnsavedWarning,
                new InfoBox(
                    InfoBoxType.Information,
                    [
                        new H2("This job template hasn't been created yet."),
                        new ActionButtonContainer(
                            new ActionButtonLink
                            {
                                InnerText = "Cancel Create",
                                Class = "button solid grey",
                                ConfirmationMessage = "Are you sure you want to cancel editing? Your working changes will be removed.",
                                ActionHandler = ActionHandlerDirective.Create<string>(DeleteWorkingFile, this.TemplateId.ToString()),
                                RefreshOnClose = true
                            },
                            new ButtonLink(SaveJobTemplatePage.BuildUrl(this.TemplateId), "Create Job Template")
                        )
                    ]
                )
                {
                    // Shown only when no raft item exists yet. Cancel Create deletes the working
                    // file and refreshes the page.
                    Visible = !this.RaftTemplateInfo.Exists
                },
                this.divTemplateDetails,
                new TwoColumnContainer(this.divServerTargeting, this.divUsageRestrictions),
                this.divArguments,
                this.divVariables
            )
        );
    }

    private void CreateUnsavedWarning()
    {
        // Validation runs on the working copy, not on the committed template, so errors show
        // before anything is saved.
        var validation = this.WorkingTemplate.ValidateTemplate();
        // True only for an already saved template whose working copy differs. For a new template,
        // the "hasn't been created yet" box takes this role.
        bool shouldCreateUnsavedDiv = this.RaftTemplateInfo.Exists && this.WorkingTemplateChanged;

        // Valid with no warnings and unchanged leaves the div empty and without data-unsaved, so
        // the client script does not prompt. An invalid new template still continues, with Undo
        // hidden.
        if (validation.ValidNoWarnings && !shouldCreateUnsavedDiv)
            return;

        // This attribute is what the onbeforeunload script checks. Setting it whenever the div has
        // content is what makes leaving prompt.
        this.divUnsavedWarning.Attributes["data-unsaved"] = "true";

        var commitButton = new ButtonLink(
            SaveJobTemplatePage.BuildUrl(this.TemplateId),
            "Review Changes..."
        )
        {
            Class = "button solid green"
        };
        // Clears the handler first so following this link to the review page does not raise the
        // leave-page prompt.
        commitButton.Attributes.Add("onclick", "window.onbeforeunload = null;");

        // When there are errors or warnings, the same review link becomes an orange "Force
        // Save..." button; it is then the only way to save, because Commit Changes is hidden.
        if (!validation.ValidNoWarnings)
        {
            commitButton.InnerText = "Force Save...";
            commitButton.Class = "button solid orange";
        }

        // The heading depends on validation. The list shows errors before warnings and appears
        // only when something was reported.
        this.divUnsavedWarning.Controls.Add(
            new InfoBox(InfoBoxType.Information,
                [
                    new H2(validation.ValidNoWarnings ? "There are unsaved changes to this Job Template." : "There are errors with this Job Template."),
                    new Ul(validation.Errors.Select(e => new Li("[ERROR] ", e)), validation.Warnings.Select(e => new Li("[WARN] ", e))) { Visible = !validation.ValidNoWarnings },
                    new ActionButtonContainer(
                        new ActionButtonLink
                        {
                            InnerText = "Undo Changes",
                            Class = "button solid red",
                            ConfirmationMessage = "Are you sure you want to cancel editing? Changes will be reverted.",
                            ActionHandler = ActionHandlerDirective.Create<string>(DeleteWorkingFile, this.TemplateId.ToString()),
                            UpdateOnClose = this.UpdateAll(),
                            Visible = shouldCreateUnsavedDiv
                        },
                        commitButton,
                        new PostBackButtonLink(
                            "Commit Changes",
                            () =>
                            {
                                // The raft item is written before the working file is deleted. If
                                // the write throws, the working copy is still there.
                                RaftItems.WriteItem(this.TemplateId, this.WorkingTemplate.ToJson());
                                DeleteWorkingFile(this.TemplateId.ToString());
                                this.Context.Response.Redirect(ListJobTemplatesPage.BuildUrl());
                            }
                        )
                        {
                            // A direct commit is offered only for a template with no errors or
                            // warnings.
                            Visible = validation.ValidNoWarnings
                        }
                    )
                ]
            )
        );
    }
    private void CreateTemplateDetails()
    {
        // A template not yet in the raft shows "new". The null-forgiving operators rely on Exists
        // being true in the other branch.
        var modifiedText = this.RaftTemplateInfo.Exists
            ? WUtil.FormatFriendlyUserActionTime(this.RaftTemplateInfo.ModifiedByUser!, this.RaftTemplateInfo.LastWriteTime!, DateTimeFormat.Relative)
            : "new";

        // The cast gives both branches of the conditional one common type. A null ScriptId shows
        // an error block in place of a link.
        var script = WorkingTemplate.JobConfiguration.ScriptId == null? InfoBlock.Error("No Script to Run") : (ISimpleControl)new ScriptHyperlink(WorkingTemplate.JobConfiguration.ScriptId!);
        this.divTemplateDetails.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading("Job Template Details", new ModalHyperLink(EditJobTemplateDetailsPage.BuildUrl(this.TemplateId), "edit details") { UpdateOnClose = this.Update(this.divTemplateDetails) }),
                new StyledTable(
                    new StyledTableRow("Name", this.TemplateId.ToScopedString()),
                    new StyledTableRow("Description", this.WorkingTemplate.Description ?? " "),
                    new StyledTableRow("Run script", script),
                    new StyledTableRow("Last Modified", modifiedText)
                )
            )
        );
    }
    private void CreateArguments()
    {
        // The != true check treats a null ScriptInfo, a null Language, or a language without the
        // Arguments flag alike: the div stays empty and no panel is shown.
        if (this.ScriptInfo?.Language?.ParameterUsage.HasFlag(ScriptParameterUsage.Arguments) != true)
        {
            return;
        }

        // The instructions are built from the working template's arguments, so they reflect
        // unsaved edits.
        var instructions = this.ScriptInfo.GetCommandLineInstructions(this.WorkingTemplate.JobConfiguration.Arguments);

        this.divArguments.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading("Command-line Arguments", new ModalHyperLink(EditScriptArgumentsPage.BuildUrl(this.TemplateId), "edit") { UpdateOnClose = this.Update(this.divArguments) }),
                new ConsoleInstructions(instructions)
            )
        );
    }
    private void CreateServerTargeting()
    {
        // Reads targeting from the working configuration, so unsaved targeting edits appear here.
        var jobConfig = this.WorkingTemplate.JobConfiguration;

        this.divServerTargeting.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading("Server Targeting", new ModalHyperLink(EditServerTargetingPage.BuildUrl(this.TemplateId), "edit") { UpdateOnClose = this.Update(this.divServerTargeting) }),
                new ServerTargetingView(jobConfig, true)
            )
        );
    }
    private void CreateUsageRestrictions()
    {
        var template = this.WorkingTemplate.TemplateUsage;

        // Each flag selects which info blocks below are visible.
        bool allowUi = template.HasFlag(JobTemplateUsage.AllowUserInterface);
        bool allowApi = template.HasFlag(JobTemplateUsage.AllowApi);
        bool allowOverrideTargeting = template.HasFlag(JobTemplateUsage.AllowOverrideTargeting);
        bool allowOverrideNewVariables = template.HasFlag(JobTemplateUsage.AllowOverrideNewVariables);

        // Example: with both UI and API allowed and RestrictToApiKey "x", the first row shows
        // "User interface" and "API (specific token)". With neither flag, it shows only the
        // warning.
        this.divUsageRestrictions.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading("Usage Restrictions", new ModalHyperLink(EditUsageRestrictionsPage.BuildUrl(this.TemplateId), "edit") { UpdateOnClose = this.Update(this.divUsageRestrictions) }),
                new StyledTable(
                    new StyledTableRow(
                        "Alow creating from",
                        new StyledTableCell(
                            new InfoBlock("Cannot use from UI or API") { BlockType = InfoBlockType.Warning, Visible = !allowUi && !allowApi },
                            new InfoBlock("User interface") { BlockType = InfoBlockType.Inactive, Solid = false, Visible = allowUi },
                            new InfoBlock("API (specific token)") { BlockType = InfoBlockType.Inactive, Solid = false, Visible = allowApi && !string.IsNullOrEmpty(this.WorkingTemplate.RestrictToApiKey) },
                            new InfoBlock("API (any token)") { BlockType = InfoBlockType.Inactive, Solid = false, Visible = allowApi && string.IsNullOrEmpty(this.WorkingTemplate.RestrictToApiKey) }
                        )
                    ),
                    new StyledTableRow(
                        "Allow overriding",
                        new StyledTableCell(
                            new InfoBlock("No overrides permitted") { BlockType = InfoBlockType.Inactive, Solid = false, Visible = !allowOverrideTargeting && !allowOverrideNewVariables },
                            new InfoBlock("Server Targeting") { BlockType = InfoBlockType.Information, Solid = false, Visible = allowOverrideTargeting },
                            new InfoBlock("Create New Variables (API Only)") { BlockType = InfoBlockType.Information, Solid = false, Visible = allowOverrideNewVariables }
                        )
                    )
                )
            )
        );
    }
    private void CreateVariables()
    {
        // "reset" and "add" both re-render the variables div and the warning on close. "add"
        // passes no index, unlike the per-row edit link.
        this.divVariables.Controls.Add(new TitledContainer(
            new TitledContainerHeading("Template Variables (Prompts)", new ModalHyperLink(SetJobTemplateVariablesPage.BuildUrl(this.TemplateId), "reset") { UpdateOnClose = this.Update(this.divVariables) }, " | ", new ModalHyperLink(EditJobTemplateVariablePage.BuildUrl(this.TemplateId), "add") { UpdateOnClose = this.Update(this.divVariables) }),
            new StyledTable(
                new StyledTableHeaderRow("Name", "Usage", "Initial Value", "Type", ""),
                this.WorkingTemplate.JobVariables.Select((variable, index) =>
                {
                    // Only a non-empty string is shown as the initial value. Null, an empty string
                    // or any non-string falls to an italic "not set", with "(required)" added when
                    // Required.
                    object initial = variable.InitialValue is string val && !string.IsNullOrEmpty(val) ? (object)val : (variable.Required ? new I("not set (required)") : new I("not set"));

                    object type = variable.Type.GetDescription();
                    // The type becomes a link only for a non-basic type that has persistent
                    // properties to edit. Otherwise it stays plain description text.
                    if (!variable.Type.IsBasicType && Persistence.GetPersistentProperties(variable.Type.GetType(), false).Any())
                    {
                        type = new ModalHyperLink(type)
                        {
                            Href = EditJobTemplateVariableSourcePage.BuildUrl(this.TemplateId, index),
                            UpdateOnClose = this.Update(this.divVariables)
                        };
                    }

                    object usage = variable.Usage;
                    // A variable with usage None is flagged with a warning block.
                    if (variable.Usage == TemplateVariableUsage.None)
                        usage = new InfoBlock(variable.Usage) { BlockType = InfoBlockType.Warning, Solid = false };

                    // index is the variable's position in JobVariables at render time. The edit
                    // link and the delete button both address the variable by it.
                    return new StyledTableRow(
                        new ModalHyperLink(variable.Name)
                        {
                            Href = EditJobTemplateVariablePage.BuildUrl(this.TemplateId, index),
                            UpdateOnClose = this.Update(this.divVariables)
                        },
                        usage,
                        initial,
                        type,
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<string, int>(DeleteVariable, this.TemplateId.ToString(), index))
                        {
                            // Refreshing after a delete renumbers the rows, so later indexes match
                            // the shortened list.
                            UpdateOnClose = this.Update(this.divVariables)
                        }
                    );
                })
            )
            {
                // The table and the empty-state box are mutually exclusive on JobVariables.Count.
                Visible = this.WorkingTemplate.JobVariables.Count > 0,
                ID = "template-variables"
            },
            new InfoBox(
                 InfoBoxType.Inactive,
                 new H2("Template Variables are used to prompt for input when creating a job.")
            )
            {
                Visible = this.WorkingTemplate.JobVariables.Count == 0
            }
        ));
    }

    /// <summary>
    /// Appends the warning div to the given targets. For example, Update(divArguments) re-renders
    /// [divArguments, divUnsavedWarning], so validation and unsaved state refresh after every edit.
    /// </summary>
    private PartialRenderDirective Update(params Element[] el) => new(el.Concat([this.divUnsavedWarning]).ToArray());
    /// <summary>
    /// Reverting renders every panel again, so none keeps showing the discarded values.
    /// </summary>
    private PartialRenderDirective UpdateAll() => this.Update(this.divServerTargeting, this.divTemplateDetails, this.divVariables, this.divArguments, this.divUsageRestrictions);

    /// <summary>
    /// Static Ajax endpoint. It takes the id as a string, parses it back, loads the working
    /// template, removes the variable and saves it. A sequence outside 0..Count-1 makes RemoveAt
    /// throw ArgumentOutOfRangeException.
    /// </summary>
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    [AjaxMethod]
    private static void DeleteVariable(string templateId, int sequence)
    {
        var rid = RaftItemId.Parse(templateId);
        var template = GetWorkingTemplate(rid);

        template.JobVariables.RemoveAt(sequence);

        SaveWorkingTemplate(rid, template);
    }

    /// <summary>
    /// Adds this page's own stylesheet.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/jobs/jobtemplates/jobtemplateoverviewpage.cs.css"));
}
