/*
 * Modal for changing a job template's script and description. It works on the template loaded by
 * the JobTemplateEditorPage base class, which also supplies TemplateId. Save copies the two field
 * values into that working template and hands off to SaveWorkingTemplateAndClose. The name is
 * shown read-only, with links to rename or delete the template.
 */
using Privobex.Otter.Rafts;
using Privobex.Otter.Web.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates
{
    [ModalPage]
    [CanonicalUrl("/jobs/templates/edit-details")]
    [PageTitle("Edit Job Template Details")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class EditJobTemplateDetailsPage : JobTemplateEditorPage
    {
        /// <summary>
        /// The template id is the only argument; the base class reads it to load the working
        /// template.
        /// </summary>
        public static string BuildUrl(RaftItemId templateId)
        {
            return HttpArgumentProvider.BuildUrl<EditJobTemplateDetailsPage>(
                Arg(nameof(TemplateId), templateId));
        }

        protected override void CreateChildControls()
        {
            // Without a loaded working template there is nothing to edit, so the modal closes and
            // no controls are added.
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow(true);
                return;
            }

            // Unlike the create page, this selector does not post back, and no targeting editor
            // depends on it.
            var ddlScript = new ScriptSelector
            {
                SelectedScriptId = this.WorkingTemplate.JobConfiguration.ScriptId,
                Required = true,
            };

            var txtDescription = new AhTextArea
            {
                Rows = 5,
                Value = this.WorkingTemplate.Description
            };
            var cmdSave = new PostBackButtonLink(
                "Save Details",
                () =>
                {
                    // Only the script id changes; existing job variables and arguments are not
                    // re-derived from the new script.
                    this.WorkingTemplate.JobConfiguration.ScriptId = ddlScript.SelectedScriptId;
                    // Whitespace-only input is stored as null; for example, "  " trims to "" and
                    // becomes null.
                    this.WorkingTemplate.Description = AH.NullIf(txtDescription.Value.Trim(), string.Empty);
                    SaveWorkingTemplateAndClose();
                }
            );

            // The name cannot be edited here; renaming goes through its own page via the link.
            this.MainContent.Add(
               new SlimFormField("Name:", new object[] { this.TemplateId.ItemName, " ", new A(RenameJobTemplatePage.BuildUrl(this.TemplateId), "[rename]") }),
               new SlimFormField("Script:", ddlScript),
               new SlimFormField("Description:", txtDescription),
               new ActionButtonContainer(
                   new LeftAlignedButtonContainer(
                       new ButtonLink(DeleteJobTemplatePage.BuildUrl(this.TemplateId), "Delete Job Template") { Class = "button solid red extra-margin"}
                   ),
                   cmdSave,
                   new CloseModalButtonLink()
               )
           );
        }
    }
}
