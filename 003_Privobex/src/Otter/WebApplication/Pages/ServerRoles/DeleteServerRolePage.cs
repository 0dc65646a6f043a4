/*
 * Shows a modal warning with a red delete button for one server role; clicking it deletes that
 * role by id and closes the modal. The role is named in the URL, while ServerRole and
 * ServerRoleName are inherited from ServerRolePageBase.
 */
using Privobex.Otter.Data;
using Privobex.Otter.Web.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles
{
    /// <summary>
    /// Used to delete a server role. Serves as a modal prompt.
    /// </summary>
    [CanonicalUrl("/roles/delete")]
    [ModalPage(MinimumWidth = 500)]
    [SecuredTaskRequired(OtterSecuredTask.Roles_Manage)]
    sealed internal class DeleteServerRolePage : ServerRolePageBase
    {
        public static string BuildUrl(string serverRoleName) => HttpArgumentProvider.BuildUrl<DeleteServerRolePage>(Arg("ServerRoleName", serverRoleName));

        protected override void CreateChildControls()
        {
            this.Title = $"Delete {this.ServerRoleName} Server Role";

            var updateButton = new PostBackButtonLink
            {
                InnerText = "Delete Server Role"
            };
            updateButton.Classes.Add("red");
            // The handler runs only on postback, so opening the prompt deletes nothing. The delete
            // uses the id of the inherited ServerRole, not its name.
            updateButton.Click = () =>
            {
                DB.ServerRoles_DeleteServerRole(this.ServerRole.ServerRole_Id);
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                InfoBox.Warning("Deleting a server role is permanent and may affect plans or schedule jobs that depend on it."),
                new ActionButtonContainer(updateButton, new CloseModalButtonLink())
            );
        }
    }
}
