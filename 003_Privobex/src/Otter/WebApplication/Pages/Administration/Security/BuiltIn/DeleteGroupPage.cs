/*
 * Asks the admin to confirm deleting a built-in group that is named in the query string, and
 * deletes it on confirmation. BuildUrl writes the name under the "GroupName" argument, which binds
 * back to the GroupName property when the page loads. The delete button and the warning both use
 * that bound value.
 */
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
    [PageTitle("Delete Group")]
    [ModalPage(MinimumHeight = 300, MinimumWidth = 500)]
    [CanonicalUrl("/administration/security/built-in/delete-group")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class DeleteGroupPage : OtterPageBase
    {
        public static string BuildUrl(string groupName)
        {
            return HttpArgumentProvider.BuildUrl<DeleteGroupPage>(Arg("GroupName", groupName));
        }

        [QueryStringArgument]
        public string GroupName { get; set; }

        protected override void CreateChildControls()
        {
            // The red solid style marks this as a destructive action next to the plain close
            // button.
            var btnDeleteUser = new PostBackButtonLink { InnerText = "Delete Group", Class = "button solid red" };
            btnDeleteUser.Click += () => 
            {
                // The group is deleted before the modal closes. If the delete call throws, the
                // modal stays open.
                DB.Users_DeleteGroup(this.GroupName);
                this.CloseModalWindow();
            };

            // The group name is shown in bold inside the warning so the admin can check which
            // group is about to go.
            this.MainContent.Add(
                InfoBox.Warning("Are you sure you want to delete the ", new B(this.GroupName), " group? This may impact members' privileges."),
                new ActionButtonContainer(btnDeleteUser, new CloseModalButtonLink())
            );
        }
    }
}
