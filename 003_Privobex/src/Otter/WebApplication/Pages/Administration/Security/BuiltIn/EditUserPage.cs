/*
 * Reuses the user form in edit mode. It looks up the user named in the query string and passes the
 * first matching user row and its group rows to the base form. When no user matches, it shows an
 * error box in place of the form.
 */
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using static Privobex.Otter.Data.DB;
using Privobex.Otter.Data.DB.Outputs;
using Privobex.Otter.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security.UserDirectories;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [PageTitle("Edit User")]
    [CanonicalUrl("/administration/security/built-in/edit-user")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class EditUserPage : CreateUserPage
    {
        public static string BuildUrl(string username)
        {
            return HttpArgumentProvider.BuildUrl<EditUserPage>(Arg("Username", username));
        }

        [QueryStringArgument]
        public string Username { get; set; }

        protected override void CreateChildControls()
        {
            // One lookup returns both the user rows and that user's group memberships, which are
            // passed on together.
            var d = DB.Users_GetUser(this.Username);

            var user = d.Users;
            if (user.Any())
            {
                // Returning here keeps the not-found error from being added under a working form.
                this.CreateChildControls(user.First(), d.UserGroups);
                return;
            }

            // With no match no form is built, so nothing on this page can post a save.
            this.MainContent.Add(
                new InfoBox 
                { 
                    BoxType = InfoBoxType.Error,
                    Controls = { new LiteralControl("A user with the name of "), new B(this.Username), new LiteralControl(" could not be found.") }
                }
            );
        }
    }
}
