/*
 * Shows a modal confirmation for deleting the server loaded by EditServerPageBase, which requires
 * the Servers_Manage task. When the user confirms, it deletes that server through the data layer
 * and then closes the modal.
 */
using Privobex.Licensing;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using Privobex.Otter.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers.Editing;

[ModalPage]
[LicenseNotRequired]
[SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
[CanonicalUrl("/servers/delete")]
[PageTitle("Delete Server")]
internal sealed class DeleteServerPage : EditServerPageBase
{
    /// <summary>
    /// Builds the page URL with the server id as the ServerId query argument, and passes the
    /// nullable id straight to Arg.
    /// </summary>
    public static string BuildUrl(int? serverId)
    {
        return HttpArgumentProvider.BuildUrl<DeleteServerPage>(
            Arg("ServerId", serverId)
        );
    }

    protected override void CreateChildControls()
    {
        var deleteButton = new PostBackButtonLink()
        {
            InnerText = "Delete Server",
            Class = "button solid red",
            ClickAsync = async () =>
            {
                // This runs only when the Delete button posts back. The modal closes only after
                // the delete call completes, so a delete that throws leaves the modal open.
                await DB.Servers_DeleteServerAsync(this.Server.Server_Id);
                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
            InfoBox.Warning(
                new SimpleHtml.P("Deleting a server will remove it completely from Otter, and may cause operation failures.")
            ),
            new ActionButtonContainer(
                deleteButton,
                new CloseModalButtonLink()
                {
                    InnerText = "Cancel"
                }
            )
        );
    }
}
