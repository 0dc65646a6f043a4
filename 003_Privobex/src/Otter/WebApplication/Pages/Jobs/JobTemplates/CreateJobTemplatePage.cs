/*
 * Shows a modal form for creating a job template and, on save, writes it to a raft as an indented
 * JSON item, then closes the modal and opens the new template's overview page. Query-string
 * arguments can preselect a script, which also prefills the name. They can instead fix a folder
 * path and raft, which hides the raft dropdown and puts the name under that path. On save, the
 * chosen script's parameters become the template's job variables, read either from the compiled
 * module or from the script's info. If there are no rafts, the modal closes before any form is
 * built.
 */
using System.Linq;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates
{
    [PageTitle("Create Job Template")]
    [CanonicalUrl("/jobs/templates/create")]
    [ModalPage]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class CreateJobTemplatePage : OtterSimplePage
    {
        [RaftItemIdQueryStringArgument(IsOptional = true)]
        public RaftItemId ScriptId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Path { get; set; }
        [IdQueryStringArgument(IsOptional = true)]
        public RaftId RaftId { get; set; }

        /// <summary>
        /// Entry without a path: the raft comes from the dropdown, and a given script is
        /// preselected and used to prefill the name.
        /// </summary>
        public static string BuildUrl(RaftItemId scriptId = null)
        {
            return BuildUrlBase<CreateJobTemplatePage>(
                Arg(nameof(ScriptId), scriptId)
            );
        }
        /// <summary>
        /// Entry for creating inside a folder: the path becomes the prefix of the item name, and
        /// the raft id overrides the dropdown.
        /// </summary>
        public static string BuildUrl(string path, RaftId raftId)
        {
            return BuildUrlBase<CreateJobTemplatePage>(
                Arg(nameof(Path), path),
                Arg(nameof(RaftId), raftId)
            );
        }

        protected override void CreateChildControls()
        {
            var ddlRafts = new Privobex.Web.Controls.SimpleHtml.Select(
                DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString())));

            // With no rafts there is nowhere to store the template, so the modal closes before any
            // control is created.
            if (ddlRafts.Items.Count == 0)
            {
                this.CloseModalWindow(true);
                return;
            }

            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = CommonNameValidator.JobTemplate,
            };
            if (this.ScriptId != null)
            {
                // For example, a preselected script yields a name of "Run " followed by the
                // script's scoped string, which the user can still edit.
                txtName.Value = "Run " + this.ScriptId.ToScopedString();
            }

            // The dropdown posts back when the selection changes, so the page is rebuilt and the
            // targeting editor below is set up again for the new script.
            var ddlScript = new ScriptSelector
            {
                Required = true,
                AutoPostBack = true,
                SelectedScriptId = this.ScriptId
            };
            var txtDescription = new AhTextArea
            {
                Rows = 5,
                Placeholder = "optional"
            };

            var ctlServerTagets = new ServerTargetingEditor(null)
            {
                CustomTargetingEnabled = ddlScript.SelectedScriptId?.ItemType == RaftItemType.Plan,
                NonExistentItemTargetingEnabled = true
            };

            var cmdSave = new PostBackButtonLink(
                this.Title,
                () =>
                {
                    // When a path is given, the raft comes from the query string because the
                    // dropdown is hidden. Otherwise the dropdown value is parsed, and the default
                    // raft is used if parsing yields nothing.
                    int raftId = !string.IsNullOrEmpty(this.Path) ? this.RaftId.Id : (AH.ParseInt(ddlRafts.SelectedValue) ?? RaftId.DefaultRaftId.Id);
                    // Example: path "ops/daily" and name "Backup" give the item name
                    // "ops/daily/Backup"; with no path it is just "Backup".
                    string path = string.IsNullOrEmpty(this.Path) ? "" : this.Path + "/";

                    var itemId = new RaftItemId(new RaftId(raftId), RaftItemType.JobTemplate, path + txtName.Value);
                    var template = new JobTemplate
                    {
                        Description = txtDescription.Value,
                        JobConfiguration = new JobConfiguration
                        {
                            ScriptId = ddlScript.SelectedScriptId
                        },
                        TemplateUsage = JobTemplateUsage.Template
                    };
                    // Copies the editor's targeting choices into the configuration that is
                    // serialized below.
                    ctlServerTagets.WriteToInstance(template.JobConfiguration);

                    if (template.JobConfiguration.ScriptId.ItemType == RaftItemType.Module)
                    {
                        var script = Privobex.Otter.Rafts.RaftItems.GetItem(template.JobConfiguration.ScriptId);
                        using (var reader = script.Item.OpenTextReader())
                        {
                            // The module text is compiled, and only the first template it defines
                            // is read; each of its parameters becomes a variable whose initial
                            // value is the parameter's default.
                            var processedScript = Privobex.ExecutionEngine.Parser.Compiler.Compile(reader);
                            var job = processedScript.Script.Templates.FirstOrDefault().Value;
                            foreach (var prop in job.Parameters)
                            {
                                template.JobVariables.Add(new TemplateVariable { Name = prop.Value.Name.Name, InitialValue = prop.Value.DefaultValue });
                            }
                        }
                    }
                    else if (template.JobConfiguration.ScriptId.ItemType == RaftItemType.Script)
                    {
                        var script = Privobex.Otter.Rafts.Scripting.GetScriptInfo(template.JobConfiguration.ScriptId);
                        // If no script info is found, the template keeps the typed description and
                        // gets no variables or arguments.
                        if (script != null)
                        {
                            // Replaces whatever description the user typed with the script's
                            // summary.
                            template.Description = script.Summary;
                            foreach (var prop in script.Parameters)
                            {
                                template.JobVariables.Add(TemplateVariable.FromScriptParameterInfo(prop));
                            }
                            // The job's arguments start from the script's default argument format.
                            template.JobConfiguration.Arguments = script.DefaultArgumentsFormat;
                        }
                    }

                    RaftItems.WriteItem(itemId, JsonConvert.SerializeObject(template, Formatting.Indented));

                    this.CloseModalWindow(JobTemplateOverviewPage.BuildUrl(itemId));
                }
            );

            // The raft field appears only when there is no path and more than one raft; with a
            // single raft, that raft's value is used silently. "Clone Existing..." is shown only
            // if at least one job template already exists.
            this.MainContent.Add(
                new OnboardingUtil(this).CreateOnboardingControls(),
                new SlimFormField("Raft:", ddlRafts) { Visible = string.IsNullOrEmpty(this.Path) && ddlRafts.Items.Count > 1 },
                new SlimFormField("Name:", txtName),
                new SlimFormField("Script:", ddlScript),
                new SlimFormField("Description:", txtDescription),
                ctlServerTagets,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(CloneJobTemplatePage.BuildUrl(), "Clone Existing...")
                        {
                            Color = ButtonColor.Gray,
                            Solid = false,
                            Visible = RaftItems.GetAllItems(RaftItemType.JobTemplate).Any()
                        }
                    ),
                    cmdSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
