/*
 * Shows a modal confirmation page for deleting the job template whose id comes from the required
 * JobTemplateId query argument; nothing is removed until the delete button posts back.
 */
using Privobex.Otter.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [ModalPage]
    [PageTitle("Delete Job Template")]
    [CanonicalUrl("/job-templates/delete")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class DeleteJobTemplatePage : OtterSimplePageBase
    {
        /// <summary>
        /// Unlike on the create-or-edit page, this argument is not marked optional.
        /// </summary>
        [QueryStringArgument]
        public int JobTemplateId { get; set; }

        public static string BuildUrl(int jobTemplateId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteJobTemplatePage>(Arg("JobTemplateId", jobTemplateId));
        }

        protected override void CreateChildControls()
        {
            var btnDelete = new PostBackButtonLink(
                "Delete Job Template",
                () =>
                {
                    // Deletes by the id bound from the query string, then closes the modal; the
                    // close button beside it leaves the template as it is.
                    DB.JobTemplates_DeleteJobTemplate(this.JobTemplateId);
                    this.CloseModalWindow(true);
                }
            );

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Deleting a job template will remove it completely from Otter.")
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
