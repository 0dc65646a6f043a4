/*
 * Renders a modal form that creates a job template, or edits an existing one when the
 * JobTemplateId query argument names it. CreateChildControls loads the template and the names of
 * API keys allowed to trigger jobs, and fills the form controls from them. It also wires a
 * postback button whose handler reads the controls back into a new JobTemplate object. Before
 * saving the serialized template under the entered name and closing the modal, the handler may
 * create or extend an API key for the trigger key.
 */
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using Privobex.Otter.Jobs;
using Privobex.Otter.WebApplication.Controls.Jobs;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [CanonicalUrl("/job-templates/edit")]
    [ModalPage(MinimumWidth = 680, MinimumHeight = 500)]
    [PageTitle("Create Job Template")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class CreateOrEditJobTemplatePage : OtterSimplePageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public int? JobTemplateId { get; set; }

        /// <summary>
        /// Omitting the id gives the create URL; passing one gives the edit URL for that template.
        /// </summary>
        public static string BuildUrl(int? jobTemplateId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditJobTemplatePage>(Arg("JobTemplateId", jobTemplateId));
        }

        protected override void CreateChildControls()
        {
            // template stays null when no id was given or when the lookup returns null; the title,
            // the button caption and the form defaults all depend on this null, while the save
            // still passes the raw JobTemplateId.
            var template = this.JobTemplateId.HasValue ? JobTemplate.GetJobTemplate(this.JobTemplateId.Value) : null;
            if (template != null)
                this.Title = "Edit " + template.TemplateName + " Job Template";

            // Each stored key's configuration XML is deserialized, and only keys with
            // CanTriggerJobs are kept, by their ApiKey_Text. The list feeds the trigger key's
            // autocomplete and is captured by the button handler, so the handler checks against
            // keys as they were when the page was built.
            var apiKeys = new DB.Context(false).ApiKeys_GetApiKeys().Select(k => new { k, key = (ApiKeys.ApiKey)Serialization.Persistence.DeserializeFromPersistedObjectXml(k.ApiKey_Configuration) }).Where(a => a.key.CanTriggerJobs).Select(a => a.k.ApiKey_Text).ToList();
            var input = template != null ? new CreateJobControlsInput(template) : CreateJobControlsInput.Default;
            var ctlTemplateControls = new CreateJobControls(input, JobTypeCode.Orchestration);
            var txtName = new SimpleInput { Value = template?.TemplateName, Required = true };
            var txtDescription = new ValidatingTextBox { Text = template?.Description, TextMode = TextBoxMode.MultiLine };
            // A new template starts with API triggering turned off.
            var chkAllowUrlTrigger = new SimpleCheckBox { Checked = template?.AllowUrlTrigger ?? false, Text = "Allow this template to be triggered via API" };
            var txtTriggerKey = new ValidatingTextBox { Text = template?.TriggerKey, DefaultText = "Authentication not required", AutoCompleteValues = apiKeys };
            var txtVariables = new JobVariablesEditor
            {
                Variables = template?.Variables
            };
            var btnCreateOrEdit = new PostBackButtonLink(template == null ? "Create Template" : "Save Template", () =>
            {
                // With no plan chosen, the handler returns without saving and without closing the
                // modal, since PlanName below needs Plan.FullName.
                if (ctlTemplateControls.Plan == null)
                    return;

                // TemplateName is not set on this object; the name goes to the save call as a
                // separate argument. Targeting becomes Direct only for JobTargetCode.Direct, and
                // any other target code is stored as Ibpp.
                var tpl = new JobTemplate
                {
                    Description = txtDescription.Text,
                    AllowUrlTrigger = chkAllowUrlTrigger.Checked,
                    TriggerKey = txtTriggerKey.Text,
                    Variables = txtVariables.Variables,
                    JobName = ctlTemplateControls.JobName,
                    PlanName = ctlTemplateControls.Plan.FullName,
                    Targeting = ctlTemplateControls.JobTargetCode == JobTargetCode.Direct ? JobTemplateTargeting.Direct : JobTemplateTargeting.Ibpp,
                    ServerNames = ctlTemplateControls.ServerNames,
                    EnvironmentNames = ctlTemplateControls.EnvironmentNames,
                    RoleNames = ctlTemplateControls.ServerRoleNames
                };

                // A trigger key that is not among the job-triggering keys loaded when the page was
                // built is stored as a new API key allowed to trigger jobs and view job statuses.
                // A key that already exists without trigger rights is not in that list; it is
                // updated by its id with those two rights added, keeping its description and its
                // other rights.
                if (!string.IsNullOrEmpty(tpl.TriggerKey) && !apiKeys.Contains(tpl.TriggerKey))
                {
                    var existingKey = DB.ApiKeys_GetApiKeyByName(tpl.TriggerKey);
                    var apiKey = existingKey == null ? new global::Privobex.Otter.ApiKeys.ApiKey() : (global::Privobex.Otter.ApiKeys.ApiKey)Serialization.Persistence.DeserializeFromPersistedObjectXml(existingKey.ApiKey_Configuration);
                    apiKey.CanTriggerJobs = true;
                    apiKey.CanViewJobStatuses = true;
                    DB.ApiKeys_CreateOrUpdateApiKey(
                        tpl.TriggerKey,
                        existingKey == null ? "Auto-generated by job template." : existingKey.ApiKey_Description,
                        Serialization.Persistence.SerializeToPersistedObjectXml(apiKey),
                        existingKey?.ApiKey_Id
                    );
                }

                // The page's JobTemplateId is passed as given, null on the create path.
                DB.JobTemplates_CreateOrUpdateJobTemplate(txtName.Value, Serialization.Persistence.SerializeToPersistedObjectXml(tpl), this.JobTemplateId);
                this.CloseModalWindow(true);
            });

            // The job controls sit between the description and the variables, and the save and
            // close buttons come last.
            this.MainContent.Add(
                new SlimFormField("Template name:", txtName),
                new SlimFormField("Description:", txtDescription),
                ctlTemplateControls,
                new SlimFormField("Variables:", txtVariables)
                {
                    HelpText = JobVariablesEditor.HelpText
                },
                new SlimFormField("API trigger options:", chkAllowUrlTrigger),
                new SlimFormField("API trigger key:", txtTriggerKey),
                new ActionButtonContainer(
                    btnCreateOrEdit,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
