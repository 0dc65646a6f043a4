/*
 * A modal page that edits which servers a job template targets. It seeds a ServerTargetingEditor
 * from the working copy's JobConfiguration. The save button copies the editor's selections back
 * into that configuration and then stores the working copy through the base class.
 */
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates
{
[ModalPage]
    [CanonicalUrl("/jobs/templates/edit-targeting")]
    [PageTitle("Edit Job Template Details")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class EditServerTargetingPage : JobTemplateEditorPage
    {
        public static string BuildUrl(RaftItemId templateId)
        {
            return HttpArgumentProvider.BuildUrl<EditServerTargetingPage>(Arg("TemplateId", templateId));
        }

        protected override void CreateChildControls()
        {
            // A null working copy means the template could not be loaded, so the modal closes
            // without showing an editor.
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow(true);
                return;
            }

            var selTargeting = new ServerTargetingEditor(this.WorkingTemplate.JobConfiguration)
            {
                NonExistentItemTargetingEnabled = true
            };

            var btnSave = new PostBackButtonLink(
                "Save Targeting",
                () =>
                {
                    // The selections must be written into the configuration before saving, because
                    // saving serializes WorkingTemplate as it stands at that moment.
                    selTargeting.WriteToInstance(this.WorkingTemplate.JobConfiguration);
                    this.SaveWorkingTemplateAndClose();
                }
            );

            this.MainContent.Add(
                new SimpleValidationSummary(),
                selTargeting,
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
