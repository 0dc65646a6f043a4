/*
 * Confirms and deletes one job template. The post-back first removes the editor's temporary
 * working file for the template, then deletes the raft item, and finally closes the modal to the
 * template list.
 */
using Privobex.Otter.Data;
using Privobex.Otter.Rafts;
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
    [PageTitle("Delete Job Template")]
    [CanonicalUrl("/job-templates/delete")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class DeleteJobTemplatePage : OtterSimplePage
    {
        /// <summary>
        /// Required: unlike the create page's arguments, this one is not marked optional.
        /// </summary>
        [RaftItemIdQueryStringArgument]
        public RaftItemId JobTemplateId { get; set; }

        public static string BuildUrl(RaftItemId jobTemplateId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteJobTemplatePage>(Arg(nameof(JobTemplateId), jobTemplateId));
        }

        protected override void CreateChildControls()
        {
            var cmdSubmit = new PostBackButtonLink(
               "Delete Job Template",
               () =>
               {
                   // The working file path is derived from the template id in the same way as in
                   // the editor, so any unsaved working copy of this template is removed along
                   // with it.
                   DB.TemporaryFiles_DeleteFile(JobTemplateEditorPage.GetWorkingFilePath(this.JobTemplateId));

                   Privobex.Otter.Rafts.RaftItems.DeleteItem(this.JobTemplateId);
                   this.CloseModalWindow(ListJobTemplatesPage.BuildUrl());
               }
           );

            // The page shows only a warning and the buttons; nothing is deleted until the delete
            // button posts back.
            this.MainContent.Add(
                InfoBox.Warning(new object[] { new P("Deleting a job template will remove it completely from Otter.") }),
                new ActionButtonContainer(
                    cmdSubmit,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
