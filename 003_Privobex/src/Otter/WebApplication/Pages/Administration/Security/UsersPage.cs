/*
 * Lists the users of the built-in user directory with their group memberships and per-user
 * warnings, and lets an administrator create, edit or delete them. AddMainContent builds the table
 * only when the page's directory is the built-in one; for any other directory it shows a notice
 * instead. Edit links and delete buttons set UpdateOnClose to the table so it refreshes when they
 * finish. Deletion goes through the DeleteUser Ajax method, bound to each row's user name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security
{
    [CanonicalUrl("/administration/security/users")]
    [PageTitle("Users - Security")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class UsersPage : SecurityPageBase
    {
        /// <summary>
        /// Names of the anonymous and API-key pseudo-users. Rows whose user name matches one of
        /// these, ignoring case, get a warning.
        /// </summary>
        internal static IEnumerable<string> ReservedUserNames { get; } = new[] { UserDirectory.AnonymousUser.Name, UserDirectory.ApiKeyUser.Name };

        /// <summary>
        /// Called through the row's delete directive with that row's user name; it deletes by name
        /// with no further check here.
        /// </summary>
        [AjaxMethod]
        private static void DeleteUser(string userName)
        {
            DB.Users_DeleteUser(userName);
        }
        public static string BuildUrl(int? userDirectoryId = null)
        {
            return BuildUrlBase<UsersPage>(userDirectoryId);
        }

        private static StyledTable CreateUsersTable()
        {
            // One query returns both users and user-group rows, which are then joined in memory by
            // user name.
            var result = DB.Users_GetUsers();
            var users = result.Users;
            var groups = result.UserGroups;

            // The group join keeps users with no groups and gives them an empty Groups list. Rows
            // are sorted by user name, and each user's groups by group name.
            var rows = from u in users
                       join g in groups on u.User_Name equals g.User_Name into userGroups
                       orderby u.User_Name
                       select new
                       {
                           u.User_Name,
                           u.Display_Name,
                           isDefaultAdmin = (u.User_Name == "Admin" && BuiltInDirectory.CheckPassword("Admin", u.Password_Bytes, u.Salt_Bytes)),
                           Groups = (from g in userGroups
                                     orderby g.Group_Name
                                     select g.Group_Name).ToList()
                       };

            var table = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    "Display Name",
                    new StyledTableHeaderCell("Member Of") { Width = 350 },
                    new StyledTableHeaderCell { Width = 50 }
                )
            ) { ID = "tblUsers"};

            foreach (var row in rows)
            {
                var nameCell = new StyledTableCell(
                    new ModalHyperLink(CreateOrEditUserPage.BuildUrl(row.User_Name), row.User_Name) { UpdateOnClose = table }
                );

                // The reserved-user warning is independent of the checks below, so a row can show
                // it together with one of them.
                if (ReservedUserNames.Contains(row.User_Name, StringComparer.OrdinalIgnoreCase))
                {
                    nameCell.Controls.Add(
                        InfoBox.Warning("This user name is reserved for an internal pseudo-user. The hard-coded behavior of the internal user will take precedence.")
                    );
                }
                // Because of the else-if, a row whose name is both a reserved group name and the
                // default admin shows only this error.
                if (GroupsPage.ReservedGroupNames.Contains(row.User_Name, StringComparer.OrdinalIgnoreCase))
                {
                    nameCell.Controls.Add(
                        InfoBox.Error("This is a reserved group name. A user with this name may cause hard-to-diagnose issues.")
                    );
                }
                else if (row.isDefaultAdmin)
                {
                    nameCell.Controls.Add(
                        new InfoBlock("Password is \"Admin\"") { BlockType = InfoBlockType.Error, Title = "This is the default Admin account, and isn't secure at all." }
                    );
                }

                table.Rows.Add(
                    new StyledTableRow(
                        nameCell,
                        row.Display_Name ?? "",
                        new InlineButtonContainer(
                            row.Groups.Count > 0 ? (object)row.Groups.Select(g => new UserGroupButtonLink(g)) : new I("none")
                        ) { Small = true },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create<string>(DeleteUser, row.User_Name),
                                $"Are you sure you want to delete the user {row.User_Name}?"
                            ) { UpdateOnClose = table }
                        )
                    )
                );
            }

            return table;
        }

        protected override void AddMainContent(ContentContainer mainContent)
        {
            // Only the built-in directory gets the user table and Create User button. Other
            // directories get their description as a notice plus the test-privileges button.
            if (this.UserDirectory is BuiltInDirectory)
            {
                var ctlUserGrid = CreateUsersTable();

                mainContent.Controls.Add(
                    ctlUserGrid,
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton(),
                        new OpenModalButtonLink(CreateOrEditUserPage.BuildUrl(null), "Create User") { UpdateOnClose = ctlUserGrid }
                    )
                );
            }
            else
            {
                mainContent.Controls.Add(
                    CreateDirectoryNotice(this.UserDirectory.GetDescription().ToString()),
                    new ActionButtonContainer(this.CreateTestPrivilegesButton())
                );
            }
        }
    }
}
