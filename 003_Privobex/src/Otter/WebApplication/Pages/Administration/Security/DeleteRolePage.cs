/*
 * Modal confirmation page that deletes the security role identified by the RoleId query-string
 * argument. On each render, the page title and warning text are built from that role's name. The
 * delete button's postback handler refuses to remove the last remaining role; otherwise it deletes
 * the role, clears the WebSecurity cache and closes the modal.
 */
#nullable enable

using Privobex.Otter.Data;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security;

[ModalPage]
[PageTitle("Delete Task")]
[CanonicalUrl("/administration/security/delete-role")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class DeleteRolePage : OtterSimplePage
{
    [QueryStringArgument]
    public int RoleId { get; set; }

    public static string BuildUrl(int roleId) => HttpArgumentProvider.BuildUrl<DeleteRolePage>(Arg("RoleId", roleId));

    protected override void CreateChildControls()
    {
        var deleteButton = new PostBackButtonLink("Delete Task", () =>
        {
            // The count covers all roles, not only this one. With exactly one role left, the
            // handler throws before the database is touched.
            if (DB.Security_GetRoles(null).Count() == 1)
                throw new InvalidOperationException("Cannot delete the last task.");

            DB.Security_DeleteRole(this.RoleId);
            // These steps run only after Security_DeleteRole returns. If it throws, the cache is
            // not cleared and the modal stays open.
            WebSecurity.ClearCache();
            this.CloseModalWindow(true);
        });

        // First() throws if no role matches this id, so an unknown RoleId fails while the page is
        // being built.
        string roleName = DB.Security_GetRoles(this.RoleId).First().Role_Name;
        this.Title = "Delete " + roleName + " Task";

        var infoBox = new InfoBox
        {
            BoxType = InfoBoxType.Warning,
            Controls =
            {
                new P("Are you sure you want to delete the " + roleName + " task? Deleting a task may result in users becoming locked out of BuildMaster.")
            }
        };
        infoBox.Controls.Add(
            new ActionButtonContainer(
                deleteButton,
                new CloseModalButtonLink()
            )
        );

        this.MainContent.Add(infoBox);
    }
}
