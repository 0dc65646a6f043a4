/*
 * Reuses the group form in edit mode. It reads the group name from the query string and hands it
 * to the base page's named overload, which locks the name, preselects members and labels the
 * button "Save Changes".
 */
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.DB.Outputs;
using Privobex.Otter.Data.Tables;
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
    [ModalPage]
    [PageTitle("Edit Group")]
    [CanonicalUrl("/administration/security/built-in/edit-group")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class EditGroupPage : CreateGroupPage
    {
        public static string BuildUrl(string groupName)
        {
            return HttpArgumentProvider.BuildUrl<EditGroupPage>(Arg("GroupName", groupName));
        }

        [QueryStringArgument]
        public string GroupName { get; set; }

        protected override void CreateChildControls()
        {
            // A null or empty GroupName falls through to the base page's create mode.
            this.CreateChildControls(this.GroupName);
        }
    }
}
