/*
 * Asks the admin to confirm deleting a built-in user named in the query string, and refuses when
 * that user is the one logged in. BuildUrl writes the name under the "Username" argument, which
 * binds to the Username property. One comparison with the current identity decides whether the
 * warning and delete button or an error box is shown.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.DB.Outputs;
using static Privobex.Otter.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn
{
    [PageTitle("Delete User")]
    [ModalPage(MinimumHeight = 300, MinimumWidth = 500)]
    [CanonicalUrl("/administration/security/built-in/delete-user")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class DeleteUserPage : OtterPageBase
    {
        public static string BuildUrl(string username)
        {
            return HttpArgumentProvider.BuildUrl<DeleteUserPage>(Arg("Username", username));
        }

        [QueryStringArgument]
        public string Username { get; set; }

        protected override void CreateChildControls()
        {
            var currentUsername = this.User.Identity.Name;
            // The names are compared without regard to case. For example, being logged in as
            // "admin" and opening the page for "Admin" counts as the current user.
            var isCurrentUser = string.Equals(this.Username, currentUsername, StringComparison.OrdinalIgnoreCase);

            // For the current user the button is hidden, so no postback can reach the delete
            // handler from this page.
            var btnDeleteUser = new PostBackButtonLink { Class = "button solid red", InnerText = "Delete User", Visible = !isCurrentUser };
            btnDeleteUser.Click += () => 
            {
                DB.Users_DeleteUser(this.Username);
                this.CloseModalWindow();
            };

            // Only one of the two boxes is visible at a time: the warning for another user, the
            // error for oneself.
            this.MainContent.Add(
                new InfoBox(new LiteralControl("Are you sure you want to delete "), new B(this.Username), new LiteralControl("? This user will no longer be able to log in.")) { BoxType = InfoBoxType.Warning, Visible = !isCurrentUser },
                new InfoBox(new LiteralControl("You are currently logged in as "), new B(this.Username), new LiteralControl(", and cannot delete yourself.")) { BoxType = InfoBoxType.Error, Visible = isCurrentUser },
                new ActionButtonContainer(btnDeleteUser, new CloseModalButtonLink())
            );
        }
    }
}
