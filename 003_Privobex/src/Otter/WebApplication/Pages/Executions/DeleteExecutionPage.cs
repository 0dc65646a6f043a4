/*
 * Modal page that confirms and deletes one execution. It shows a warning with a delete button and
 * a cancel button. Only the delete button's postback calls the database delete for the ExecutionId
 * read from the query string, and then closes the modal.
 */
using Privobex.Otter.Data;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Executions;

[ModalPage]
[PageTitle("Delete Execution")]
[CanonicalUrl("/executions/delete")]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
internal sealed class DeleteExecutionPage : OtterSimplePage
{
    [QueryStringArgument]
    public int ExecutionId { get; set; }

    /// <summary>
    /// Builds this page's link with ExecutionId as the query-string argument that the ExecutionId
    /// property is bound from.
    /// </summary>
    public static string BuildUrl(int executionId) => HttpArgumentProvider.BuildUrl<DeleteExecutionPage>(Arg("ExecutionId", executionId));

    protected override void CreateChildControls()
    {
        var deleteButton = new PostBackButtonLink
        {
            InnerText = "Delete Execution"
        };
        deleteButton.Click += () =>
        {
            DB.Executions_DeleteExecution(this.ExecutionId);
            // Runs only after the delete call returns, so a failing delete leaves the modal open.
            this.CloseModalWindow(true);
        };

        AhControls.Add(
            this.MainContent,
            InfoBox.Warning(new P("Deleting an execution will remove it completely from Otter, including any logs associated with it.")),
            new ActionButtonContainer(
                deleteButton,
                new CloseModalButtonLink
                {
                    InnerText = "Cancel"
                }
            )
        );
    }
}
