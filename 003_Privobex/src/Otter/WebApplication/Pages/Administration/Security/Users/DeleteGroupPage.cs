/*
 * Shows a modal that asks to confirm deleting the group named in the query string. On postback it
 * deletes the group, invalidates the cached user context and closes the modal.
 */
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
[CanonicalUrl("/administration/security/users/delete-group")]
internal sealed class DeleteGroupPage : OtterSimplePage
{
    [QueryStringArgument]
    public string GroupName { get; set; }

    public static string BuildUrl(string groupName) => HttpArgumentProvider.BuildUrl<DeleteGroupPage>(Arg(nameof(GroupName), groupName));

    protected override void CreateChildControls()
    {
        this.Title = "Delete Group " + this.GroupName;

        // The delete runs only when this button posts back, not while the page renders. The cache
        // is invalidated after the delete and before the modal closes.
        var deleteButton = new PostBackButtonLink(
            "Yes, Delete Group",
            () =>
            {
                DB.Users_DeleteGroup(this.GroupName);
                WebUserContext.InvalidateCache();
                this.CloseModalWindow();
            }
        );

        AhControls.Add(
            this.MainContent,
            new InfoBox(InfoBoxType.Warning, new P(
				$"Are you sure you want to delete the {this.GroupName} group? This will not delete the users which are members of this group."
			)),
            new ActionButtonContainer(deleteButton,
                new CloseModalButtonLink())
        );
    }
}
