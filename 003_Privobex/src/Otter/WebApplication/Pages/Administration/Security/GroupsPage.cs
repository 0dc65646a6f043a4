/*
 * Shows the groups of the built-in user directory with their members and lets an administrator
 * delete or create groups; any other directory gets only a notice and the test-privileges button.
 * CreateGroupsTable joins every group with the user-group memberships returned by Users_GetUsers,
 * then sorts groups and member names. It builds one row per group, with member links, warnings for
 * reserved names and a delete button. Deleting goes through the AjaxMethod DeleteGroup. The
 * delete, member and create dialogs all name the table in UpdateOnClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [CanonicalUrl("/administration/security/groups")]
    [PageTitle("Groups - Security")]
    internal sealed class GroupsPage : SecurityPageBase
    {
        /// <summary>
        /// Names of the internal pseudo-groups; a stored group whose name matches one of them,
        /// ignoring case, gets a warning in its row.
        /// </summary>
        internal static IEnumerable<string> ReservedGroupNames { get; } = new[]
        {
            UserDirectory.EveryoneGroup.Name,
            UserDirectory.AuthenticatedGroup.Name
        };

        public static string BuildUrl(int? userDirectoryId)
        {
            return BuildUrlBase<GroupsPage>(userDirectoryId);
        }


        /// <summary>
        /// Reached through the ActionHandlerDirective on each row's delete button, and deletes the
        /// group by name alone.
        /// </summary>
        [AjaxMethod]
        private static void DeleteGroup(string groupName)
        {
            DB.Users_DeleteGroup(groupName);
        }

        private static StyledTable CreateGroupsTable()
        {
            var result = DB.Users_GetUsers();

            // The group join keeps groups that have no memberships, with an empty groupUsers. A
            // group with no members therefore still gets a row, which shows "none".
            var qu = from g in DB.Users_GetGroups()
                     join u in result.UserGroups on g.Group_Name equals u.Group_Name into groupUsers
                     select new
                     {
                         g,
                         groupUsers
                     };

            var q = from u in qu
                    orderby u.g.Group_Name
                    select new
                    {
                        u.g.Group_Name,
                        Users = u.groupUsers.OrderBy(g => g.User_Name).Select(g => g.User_Name).ToList()
                    };

            var tblGroups = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    new StyledTableHeaderCell("Members") { Width = 350 },
                    new StyledTableHeaderCell() { Width = 50 }
                )
            )
            {
                ID = "tblGroups"
            };

            foreach (var a in q)
            {
                var name = new StyledTableCell(new InlineButtonContainer(new UserGroupButtonLink(a.Group_Name)) { Small = true });

                // Uses a case-insensitive match, so a stored name that differs from a pseudo-group
                // name only in letter case still triggers the warning.
                if (ReservedGroupNames.Contains(a.Group_Name, StringComparer.OrdinalIgnoreCase))
                {
                    name.Controls.Add(InfoBox.Warning("This group name is reserved for an internal pseudo-group. The hard-coded behavior of the internal group will take precedence."));
                }
                // Also checks the group name against the reserved user names defined by UsersPage,
                // and shows an error rather than a warning.
                if (UsersPage.ReservedUserNames.Contains(a.Group_Name, StringComparer.OrdinalIgnoreCase))
                {
                    name.Controls.Add(InfoBox.Error("This is a reserved user name. A group with this name may cause hard-to-diagnose issues."));
                }

                tblGroups.Rows.Add(
                    new StyledTableRow(
                        name,
                        new InlineButtonContainer(
                            a.Users.Count > 0
                                ? a.Users.Select(un => new ModalHyperLink(BuiltIn.CreateOrEditUserPage.BuildUrl(un), un) { UpdateOnClose = tblGroups }).Interleave(() => new LiteralHtml(", "))
                                : (object)new I("none")
                        )
                        {
                            Small = true
                        },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create<string>(DeleteGroup, a.Group_Name),
                                "Are you sure you want to delete the " + a.Group_Name + " group? This may impact members' privileges."
                            )
                            {
                                UpdateOnClose = tblGroups
                            }
                        )
                    )
                );
            }

            return tblGroups;
        }

        protected override void AddMainContent(ContentContainer mainContent)
        {
            // Group listing and creation are offered only for the built-in directory; other
            // directories show their description in a notice instead.
            if (this.UserDirectory is BuiltInDirectory)
            {
                var tblGroups = CreateGroupsTable();

                mainContent.Controls.Add(
                    tblGroups,
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton(),
                        new OpenModalButtonLink(BuiltIn.CreateOrEditGroupPage.BuildUrl(), "Create Group")
                        {
                            UpdateOnClose = tblGroups
                        }
                    )
                );
            }
            else
            {
                mainContent.Controls.Add(
                    CreateDirectoryNotice(UserDirectory.GetDescription().ToString()),
                    new ActionButtonContainer(this.CreateTestPrivilegesButton())
                );
            }
        }
    }
}
