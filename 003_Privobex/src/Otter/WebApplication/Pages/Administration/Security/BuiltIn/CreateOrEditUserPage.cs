/*
 * Creates a built-in user, or edits an existing one, in a modal page, with the mode set by whether
 * the optional UserName query argument is present. Edit mode loads the user's name, display name,
 * email address and groups, disables the name box and makes the password optional. Create mode
 * requires a name and a password, and checks the name against reserved user names, existing users
 * and all group names. Saving writes the user row with the selected groups as XML and sets the
 * password only when one was entered. It then clears the cached user context and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn
{
    [ModalPage]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [PageTitle("Create User")]
    [CanonicalUrl("/administration/security/built-in/create-user")]
    internal class CreateOrEditUserPage : OtterSimplePage
    {
        /// <summary>
        /// A null username gives create mode, while a name opens that user for editing.
        /// </summary>
        public static string BuildUrl(string username = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditUserPage>(
                Arg("UserName", username)
            );
        }

        [QueryStringArgument(IsOptional = true)]
        public string UserName { get; set; }

        protected override void CreateChildControls()
        {
            // The name is limited to 255 characters and is required only when creating.
            var txtUserName = new AhTextInput
            {
                Required = string.IsNullOrEmpty(this.UserName),
                MaxLength = 255
            };
            var txtDisplayName = new AhTextInput { Required = true };
            var txtEmailAddress = new AhTextInput();
            // In edit mode the password is optional, and leaving it empty keeps the stored
            // password.
            var txtPassword = new AhPasswordInput()
            {
                ID = "txtPassword",
                Required = string.IsNullOrEmpty(this.UserName)
            };

            IEnumerable<string> groupMembers = [];

            if (!string.IsNullOrEmpty(this.UserName))
            {
                // First throws if no user with this name exists, so edit mode expects UserName to
                // name a stored user.
                var user = DB.Users_GetUsers(this.UserName).First();
                groupMembers = DB.Users_GetUserGroups(this.UserName).Select(g => g.Group_Name);

                this.Title = "Edit User " + user.User_Name;

                txtUserName.Disabled = true;
                txtUserName.Value = user.User_Name;
                txtDisplayName.Value = user.Display_Name;
                txtEmailAddress.Value = user.Email_Address;

                txtPassword.Placeholder = "unchanged";
            }
            else
            {
                // Each check ignores case. The group check rejects reserved group names as well as
                // existing group names, so user and group names stay distinct.
                txtUserName.ServerValidate = v =>
                {
                    if (BuiltInUsersAndGroupsPage.ReservedUserNames.Contains(v, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This user name is reserved.");

                    var userNames = DB.Users_GetUsers().Select(g => g.User_Name);
                    if (userNames.Contains(v, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This user name already exists.");

                    var groupNames = BuiltInUsersAndGroupsPage.ReservedGroupNames.Concat(DB.Users_GetGroups().Select(g => g.Group_Name));
                    if (groupNames.Contains(v, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "A user cannot have the same name as a group.");

                    return true;
                };
            }

            // Offers all groups sorted by name and preselects the user's current groups in edit
            // mode.
            var ctlGroupMembers = new TagTextBox(
                DB.Users_GetGroups().OrderBy(g => g.Group_Name).Select(g => g.Group_Name),
                groupMembers
            );

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    if (!this.IsValid)
                        return;

                    // The selected set replaces the user's whole group list. It is serialized
                    // without indentation as a groups element holding one group element for each
                    // selected name.
                    var groupXml = new XElement("groups", ctlGroupMembers.SelectedTags.Select(l => new XElement("group", l)))
                        .ToString(SaveOptions.DisableFormatting);

                    // Creates or updates the row in one call. The name comes from the query
                    // argument in edit mode and from the typed value in create mode.
                    DB.Users_CreateOrUpdateUser(AH.CoalesceString(this.UserName, txtUserName.Value), txtDisplayName.Value, txtEmailAddress.Value, groupXml);

                    var password = AH.Unprotect(txtPassword.Password);
                    // Skipped when the box is empty, so saving an edit without a password leaves
                    // the stored one unchanged. In create mode the input is required.
                    if (!string.IsNullOrEmpty(password))
                    {
                        BuiltInDirectory.SetPassword(AH.CoalesceString(this.UserName, txtUserName.Value), password, false);
                    }

                    // Clears the cached user information after both writes and before the modal
                    // closes.
                    WebUserContext.InvalidateCache();
                    this.CloseModalWindow(false);
                }
            };

            AhControls.Add(
                this.MainContent,
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new SlimFormField("Display name:", txtDisplayName),
                new SlimFormField("Email address:", txtEmailAddress),
                new SlimFormField("Group membership:", ctlGroupMembers),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
