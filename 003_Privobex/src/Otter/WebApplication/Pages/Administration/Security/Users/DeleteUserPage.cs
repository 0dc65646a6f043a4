/*
 * Shows a modal that confirms deleting the user named in the query string. On postback it deletes
 * the user, invalidates the cached user context and closes the modal. When built-in security is
 * active and the named user is the one logged in, the modal shows only a notice and a close
 * button.
 */
using System;
using Privobex.Otter.Data;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.Users;

[ModalPage(Width = 600, Height = 450)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[CanonicalUrl("/administration/security/users/delete-user")]
internal sealed class DeleteUserPage : OtterSimplePage
{
    [QueryStringArgument]
    public string UserName { get; set; }

    public static string BuildUrl(string userName) => HttpArgumentProvider.BuildUrl<DeleteUserPage>(Arg(nameof(UserName), userName));

    protected override void CreateChildControls()
    {
        this.Title = "Delete User " + this.UserName;

        // Names are compared ignoring case, so a request for ADMIN is refused while logged in as
        // admin. The early return leaves no delete button on the page.
        if (WebSecurity.BuiltInActive && string.Equals(WebUserContext.UserInfo.Name, this.UserName, StringComparison.OrdinalIgnoreCase))
        {
            AhControls.Add(
                this.MainContent,
                new InfoBox(InfoBoxType.Important, new P("You cannot delete the user that you are currently logged in as.")),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        // Runs only when the confirm button posts back.
        var deleteButton = new PostBackButtonLink(
            "Yes, Delete User",
            () =>
            {
                // Invalidation follows the delete so the cached user context does not keep the
                // removed user.
                DB.Users_DeleteUser(this.UserName);
                WebUserContext.InvalidateCache();

                this.CloseModalWindow();
            }
        );

        AhControls.Add(
            this.MainContent,
            new InfoBox(InfoBoxType.Warning, new P(
				$"Are you sure you want to delete the {this.UserName} user?"
			)),
            new ActionButtonContainer(
                deleteButton,
                new CloseModalButtonLink()
            )
        );
    }
}
