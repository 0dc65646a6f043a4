/*
 * Provides the modal form for creating a built-in group or, when a group name is supplied, for
 * editing that group's members. The page reads every user and every user-group membership in one
 * call. It fills a tag box with all user names and preselects the current members. On submit it
 * sends the group name and the chosen members to one create-or-update call as a compact XML list,
 * then closes the modal.
 */
using Privobex.Otter.Data;
using System;
using System.Collections.Generic;
using System.Linq;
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
using System.Xml.Linq;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn
{
    [PageTitle("Create Group")]
    [CanonicalUrl("/administration/security/built-in/create-group")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal class CreateGroupPage : OtterPageBase
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<CreateGroupPage>();
        }

        protected override void CreateChildControls()
        {
            // Passing null selects create mode, with an empty editable name box, no preselected
            // members and a "Create Group" button.
            this.CreateChildControls(null);
        }
        /// <summary>
        /// Subclasses pass a group name to switch to edit mode. The name box is then filled and
        /// disabled, members are preselected and the button reads "Save Changes".
        /// </summary>
        protected void CreateChildControls(string groupName)
        {
            var users = DB.Users_GetUsers();

            var txtGroupName = new ValidatingTextBox { Required = true, MaxLength = 250 };
            if (!string.IsNullOrEmpty(groupName))
            {
                txtGroupName.Text = groupName;
                txtGroupName.Enabled = false;
            }
            // Every known user name is offered as a tag, so members can only be chosen from the
            // existing users.
            var txtUsers = new TagTextBox(users.Users.Select(u => u.User_Name));
            if (!string.IsNullOrEmpty(groupName))
            {
                // Group names are matched without regard to case and the members are sorted by
                // user name. For example, rows for "ops" with users "zed" and "amy" preselect
                // "amy", then "zed", when editing "Ops".
                txtUsers.SelectedTags.AddRange(users.UserGroups.Where(g => string.Equals(g.Group_Name, groupName, StringComparison.OrdinalIgnoreCase)).OrderBy(g => g.User_Name).Select(g => g.User_Name));
            }

            var btnSubmit = new PostBackButtonLink { InnerText = string.IsNullOrEmpty(groupName) ? "Create Group" : "Save Changes" };
            btnSubmit.Click += () =>
            {
                // The members go over as one XML string with no whitespace. For example, members
                // amy and zed become
                // <users><username>amy</username><username>zed</username></users>.
                DB.Users_CreateOrUpdateGroup(txtGroupName.Text, new XElement("users", txtUsers.SelectedTags.Select(u => new XElement("username", u))).ToString(SaveOptions.DisableFormatting));
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new SlimFormField("Group name:", txtGroupName),
                new SlimFormField("Members:", txtUsers),
                new ActionButtonContainer(btnSubmit, new CloseModalButtonLink())
            );
        }
    }
}
