/*
 * Builds the administration page that lists built-in users and groups. Each list is a table with
 * edit and delete buttons per row and a last row for creating a new entry. Users and their group
 * memberships come from one database call. Groups come from a second call and are matched against
 * the same membership rows. Both tables go into one content div, which the modal buttons name in
 * UpdateOnClose and which is the only part written on a partial render.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn
{
    [CanonicalUrl("/administration/security/built-in")]
    [PageTitle("Manage Built-in Users & Groups")]
    internal sealed class BuiltInUsersPage : OtterSimplePageBase
    {
        #region URL Building and Arguments

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<BuiltInUsersPage>();
        }

        #endregion

        /// <summary>
        /// Created along with the page, so the buttons built in CreateChildControls and the output
        /// of PartialRender refer to the same div.
        /// </summary>
        private Div divContent = new Div { ID = "content" };

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new Banner(this.Title),
                new ContentContainer(
                    new SolidTabs
                    {
                        { "Users & Groups", BuiltInUsersPage.BuildUrl(), true },
                        { "Privileges", PrivilegesOverviewPage.BuildUrl(), false },
                        { "Roles", RolesOverviewPage.BuildUrl(), false }
                    },
                    this.divContent )
            );

            // The result holds both the user list and the flat user-to-group membership rows that
            // both tables below use.
            var getUsersResult = DB.Users_GetUsers();
            IList<Users> allUsers = getUsersResult.Users;
            IList<UserGroups> allUserGroups = getUsersResult.UserGroups;

            // This is a group join, so every user appears even with no memberships. Each user's
            // groups are sorted into a list, and users are sorted by name. For example, a user in
            // groups Dev and Admin gets Groups of Admin, Dev.
            var userInfo =
                (from u in allUsers
                 join g in allUserGroups on u.User_Name equals g.User_Name into userGroups
                 orderby u.User_Name
                 select new
                 {
                     u.User_Name,
                     u.Display_Name,
                     Groups = (from g in userGroups
                               orderby g.Group_Name
                               select g.Group_Name).ToList()
                 });

            // Four columns: name, display name, memberships and action buttons.
            var usersTable = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    "Display Name",
                    new StyledTableHeaderCell("Member Of") { Width = 350 },
                    new StyledTableHeaderCell { Width = 50 }
                )
            );
            foreach (var user in userInfo)
            {
                // A null display name shows as an empty cell, and an empty group list shows as
                // none.
                usersTable.Rows.Add(
                    new StyledTableRow(
                        user.User_Name,
                        user.Display_Name ?? string.Empty,
                        user.Groups.Count > 0 ? string.Join(", ", user.Groups) : "none",
                        new ActionButtonContainer(
                            new SmallEditButton
                            {
                                Href = EditUserPage.BuildUrl(user.User_Name),
                                UpdateOnClose = this.divContent
                            },
                            new SmallDeleteButton
                            {
                                Href = DeleteUserPage.BuildUrl(user.User_Name),
                                UpdateOnClose = this.divContent,
                                ModalWidth = 350,
                                ModalHeight = 200
                            }
                        )
                    )
                );
            }

            // The create button sits in a single cell that spans all four columns.
            usersTable.Rows.Add(new StyledTableRow(new StyledTableCell(new ActionButtonContainer(new OpenModalButtonLink { InnerText = "Create User", Href = CreateUserPage.BuildUrl(), UpdateOnClose = this.divContent })) { ColumnSpan = 4 }));

            this.divContent.Controls.Add(
                new H1("Users"),
                usersTable
            );

            // Groups come from their own list, so a group with no members still gets a row. Its
            // members are drawn from the same membership rows loaded for users.
            var groups = DB.Users_GetGroups();

            // Mirrors the user query: each group's member names are sorted, and groups are sorted
            // by name.
            var groupUserInfo =
                from g in groups
                join u in allUserGroups on g.Group_Name equals u.Group_Name into groupUsers
                orderby g.Group_Name
                select new
                {
                    g.Group_Name,
                    Users = (from u in groupUsers
                             orderby u.User_Name
                             select u.User_Name).ToList()
                };

            var groupsTable = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    new StyledTableHeaderCell("Members") { Width = 350 },
                    new StyledTableHeaderCell { Width = 50 }
                )
            );
            foreach (var group in groupUserInfo)
            {
                groupsTable.Rows.Add(
                    new StyledTableRow(
                        group.Group_Name,
                        group.Users.Count > 0 ? string.Join(", ", group.Users) : "none",
                        new ActionButtonContainer(
                            new SmallEditButton
                            {
                                Href = EditGroupPage.BuildUrl(group.Group_Name),
                                UpdateOnClose = this.divContent
                            },
                            new SmallDeleteButton
                            {
                                Href = DeleteGroupPage.BuildUrl(group.Group_Name),
                                UpdateOnClose = this.divContent,
                                ModalWidth = 350,
                                ModalHeight = 200
                            }
                        )
                    )
                );
            }

            // Spans three columns because the groups table has no display-name column.
            groupsTable.Rows.Add(new StyledTableRow(new StyledTableCell(new ActionButtonContainer(new OpenModalButtonLink { InnerText = "Create Group", Href = CreateGroupPage.BuildUrl(), UpdateOnClose = this.divContent })) { ColumnSpan = 3 }));

            this.divContent.Controls.Add(
                new H1("Groups"),
                groupsTable
            );
        }

        /// <summary>
        /// Ignores data and writes only the content div, without the banner or the tabs.
        /// </summary>
        protected override void PartialRender(HtmlTextWriter writer, string data)
        {
            this.divContent.RenderControl(writer);
        }
    }
}
