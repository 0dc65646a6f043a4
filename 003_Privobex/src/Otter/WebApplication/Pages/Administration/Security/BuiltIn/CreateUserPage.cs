/*
 * Provides the modal form for creating a built-in user or, when a user and their group rows are
 * supplied, editing that user. On submit it first creates any typed group names that do not yet
 * exist. It then saves the user's name, display name, email, group list as XML and change-password
 * flag in one create-or-update call. It sets a password only when one was entered, and finally
 * closes the modal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.DB.Outputs;
using Privobex.Otter.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security.UserDirectories;
using System.Xml.Linq;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn
{
    [PageTitle("Create User")]
    [CanonicalUrl("/administration/security/built-in/create-user")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal class CreateUserPage : OtterSimplePageBase
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<CreateUserPage>();
        }

        protected override void CreateChildControls()
        {
            // Nulls select create mode, which requires a password and shows the "Create User"
            // button.
            this.CreateChildControls(null, null);
        }
        /// <summary>
        /// The user argument switches every field to edit mode. The userGroups argument only
        /// preselects groups and may be null on its own.
        /// </summary>
        protected void CreateChildControls(Users user, IEnumerable<UserGroups> userGroups)
        {
            var txtUsername = new SimpleInput { Required = true, MaxLength = 250 };
            // A password is required only when creating. When editing, an empty box keeps the
            // stored password, because the save step further down skips SetPassword for empty
            // text.
            var txtPassword = new PasswordTextBox { Required = user == null };
            var txtDisplayName = new SimpleInput { Required = true, MaxLength = 250 };
            var txtEmailAddress = new SimpleInput { MaxLength = 250 };
            var chkUserMustChangePassword = new SimpleCheckBox { Text = "User must change password on next login" };

            if (user != null)
            {
                txtUsername.Value = user.User_Name;
                // The disabled attribute blocks typing, and the browser does not submit the value,
                // so the stored name is used as the key on submit. It cannot be changed here.
                txtUsername.Attributes["disabled"] = "disabled";
                txtPassword.DefaultText = "unchanged";
                txtDisplayName.Value =  user.Display_Name;
                txtEmailAddress.Value = user.Email_Address;
                // The stored indicator is cast to bool, so the form assumes this column holds a
                // value for every existing user.
                chkUserMustChangePassword.Checked = (bool)user.ChangePasswordOnLogin_Indicator;
            }

            // With AllowTagCreation the box accepts group names that are not in the offered list
            // of existing groups.
            var txtGroups = new TagTextBox
            {
                AllowTagCreation = true,
                Tags = DB.Users_GetGroups().Select(g => g.Group_Name)
            };
            if (userGroups != null)
            {
                txtGroups.SelectedTags.AddRange(userGroups.Select(ug => ug.Group_Name));
            }

            var btnSubmit = new PostBackButtonLink { InnerText = user == null ? "Create User" : "Save Changes" };
            btnSubmit.Click += (s, e) =>
            {
                // Any selected name not found among current groups is created first with a null
                // member list, so the groups XML below only names groups that exist. For example,
                // selected {"Admins","Ops"} with existing {"Admins"} creates only "Ops". The
                // comparison is case-sensitive, so "ops" would still be created next to "Ops".
                foreach (var name in txtGroups.SelectedTags.Except(DB.Users_GetGroups().Select(g => g.Group_Name)))
                {
                    DB.Users_CreateOrUpdateGroup(name, null);
                }

                var userName = user == null ? txtUsername.Value : user.User_Name;
                // The groups travel as compact XML, for example
                // <groups><group>Admins</group></groups>. An empty selection gives an empty groups
                // element.
                DB.Users_CreateOrUpdateUser(
                    userName,
                    txtDisplayName.Value,
                    txtEmailAddress.Value,
                    new XDocument(
                        new XElement("groups", txtGroups.SelectedTags.Select(g => new XElement("group", g)))
                    ).ToString(SaveOptions.DisableFormatting),
                    chkUserMustChangePassword.Checked
                );

                // The password is written in a separate call after the user row is saved, so the
                // user already exists by name when it is set.
                if (!string.IsNullOrEmpty(txtPassword.Text))
                {
                    BuiltInDirectory.SetPassword(userName, txtPassword.Text);
                }

                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new SlimFormField("User name:", txtUsername),
                new SlimFormField("Password:",
                    new Div(txtPassword),
                    new Div(chkUserMustChangePassword)
                ),
                new SlimFormField("Display name:", txtDisplayName),
                new SlimFormField("Email address:", txtEmailAddress),
                new SlimFormField("Groups:", txtGroups),
                new ActionButtonContainer(btnSubmit, new CloseModalButtonLink())
            );
        }
    }
}
