/*
 * Presents a modal warning about deleting a job. On confirmation by postback it deletes the job
 * named by the required query argument and closes the modal.
 */
using System.Web;
using Privobex.Otter.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [ModalPage]
    [PageTitle("Delete Job")]
    [CanonicalUrl("/jobs/delete")]
    [SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Jobs_Manage)]
    internal sealed class DeleteJobPage : OtterSimplePage
    {
        /// <summary>
        /// Identifies the job to delete and must be supplied, since it is not marked optional.
        /// </summary>
        [QueryStringArgument]
        public int JobId { get; set; }

        public static string BuildUrl(int jobId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteJobPage>(Arg(nameof(JobId), jobId));
        }

        protected override void CreateChildControls()
        {
            // The deletion runs only on this button's postback, so opening the page alone removes
            // nothing; afterwards the modal closes without redirecting elsewhere.
            var deleteJobLink = new PostBackButtonLink("Delete Job", () =>
            {
                DB.Jobs_DeleteJob(this.JobId);
                this.CloseModalWindow();
            });

            base.MainContent.Add(
                InfoBox.Warning(
                    new P("Deleting a job will remove it completely from Otter, including any logs and executions associated with it.")
                ),

                new ActionButtonContainer(
                    deleteJobLink,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
