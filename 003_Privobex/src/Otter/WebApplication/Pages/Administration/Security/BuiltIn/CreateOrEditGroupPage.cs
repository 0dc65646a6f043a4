/*
 * Creates a built-in group, or edits the members of an existing one, in a modal page. The mode
 * depends on whether the optional GroupName query argument is set. In edit mode the name box is
 * filled and disabled and the current members are preselected. In create mode the typed name is
 * checked against reserved group names and all user names. Saving creates the group if it is new,
 * then walks the offered users and rewrites a user's group list only where their membership
 * changed, writing it as a groups XML element through Users_CreateOrUpdateUser, before clearing
 * the cached user context and closing the modal.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Privobex.Otter.Data;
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
    [PageTitle("Create Group")]
    [CanonicalUrl("/administration/security/built-in/edit-group")]
    internal sealed class CreateOrEditGroupPage : OtterSimplePage
    {
        /// <summary>
        /// A null groupName gives the create-mode URL, while a name opens the page in edit mode for
        /// that group.
        /// </summary>
        public static string BuildUrl(string groupName = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditGroupPage>(
                Arg("GroupName", groupName)
            );
        }

        [QueryStringArgument(IsOptional = true)]
        public string GroupName { get; set; }

        protected override void CreateChildControls()
        {
            // The name is required only when creating. In edit mode the box is disabled and the
            // stored GroupName is used instead.
            var txtGroupName = new AhTextInput
            {
                Required = string.IsNullOrEmpty(this.GroupName),

            };

            var groupMembers = Enumerable.Empty<string>();

            if (!string.IsNullOrEmpty(this.GroupName))
            {
                this.Title = "Edit " + this.GroupName + " Group";
                groupMembers = DB.Users_GetUsersInGroup(this.GroupName).OrderBy(u => u.User_Name).Select(u => u.User_Name);
                txtGroupName.Value = this.GroupName;
                txtGroupName.Disabled = true;
            }
            else
            {
                // Each comparison ignores case, so if a user named Admin exists, entering admin as
                // a group name is rejected.
                txtGroupName.ServerValidate = v =>
                {
                    if (BuiltInUsersAndGroupsPage.ReservedGroupNames.Contains(v, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This group name is reserved.");

                    var userNames = BuiltInUsersAndGroupsPage.ReservedUserNames.Concat(DB.Users_GetUsers().Select(u => u.User_Name));
                    if (userNames.Contains(v, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "A group cannot have the same name as a user.");

                    return true;
                };
            }

            // Offers every user name, sorted, with the group's current members preselected in edit
            // mode.
            var ctlUsers = new TagTextBox(DB.Users_GetUsers().OrderBy(u => u.User_Name).Select(u => u.User_Name), groupMembers);

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    if (!this.IsValid)
                    {
                        return;
                    }

                    // In edit mode the query argument takes precedence over the disabled box. In
                    // create mode the typed value is used.
                    var groupName = AH.CoalesceString(this.GroupName, txtGroupName.Value);
                    if (string.IsNullOrEmpty(this.GroupName))
                    {
                        DB.Users_CreateGroup(groupName);
                    }

                    var users = DB.Users_GetUsers();
                    var groups = DB.Users_GetUserGroups();
                    // Maps each user name to that user's row and current group names, which are
                    // taken from the full user-group list.
                    var map = users.ToDictionary(u => u.User_Name, u => new { User = u, Groups = groups.Where(ug => ug.User_Name == u.User_Name).Select(ug => ug.Group_Name) });

                    // Selected names are matched without regard to case.
                    var newMemberships = ctlUsers.SelectedTags.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Only users whose membership differs are written. A user outside the group
                    // who is now selected gets the group appended, and a member who is no longer
                    // selected has it removed. Unchanged users cause no database call. For
                    // example, with members A and B and a selection of B and C, A loses the group,
                    // C gains it and B is untouched.
                    foreach (var uname in ctlUsers.Tags)
                    {
                        var u = map[uname];
                        if (!u.Groups.Contains(groupName) && newMemberships.Contains(uname))
                        {
                            // Rewrites the whole user row, keeping the name, display name and
                            // email address, and passes the full new group list as XML.
                            DB.Users_CreateOrUpdateUser(
                                u.User.User_Name,
                                u.User.Display_Name,
                                u.User.Email_Address,
                                new XElement("groups", [.. u.Groups.Concat([groupName]).Select(g => new XElement("group", g))]).ToString()
                            );
                        }
                        else if (!newMemberships.Contains(uname) && u.Groups.Contains(groupName))
                        {
                            // Writes back every current group except this one.
                            DB.Users_CreateOrUpdateUser(
                                u.User.User_Name,
                                u.User.Display_Name,
                                u.User.Email_Address,
                                new XElement(
                                    "groups",
                                    u.Groups.Where(g => g != groupName).Select(g => new XElement("group", g))
                                ).ToString()
                            );
                        }
                    }

                    // Clears the cached user information so that the membership changes take
                    // effect before the modal closes.
                    WebUserContext.InvalidateCache();
                    this.CloseModalWindow(true);
                }
            };

            AhControls.Add(
                this.MainContent,
                new SlimFormField("Group name:", txtGroupName),
                new SlimFormField("Group members:", ctlUsers),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
