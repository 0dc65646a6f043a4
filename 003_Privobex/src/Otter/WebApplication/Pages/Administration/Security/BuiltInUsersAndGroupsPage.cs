/*
 * Renders the administration page that lists built-in users and groups side by side. Both tables
 * are built from the same user and membership lists, which are loaded once in AddMainContent. A
 * row gets a warning or error marker when its name collides with a reserved pseudo-user or
 * pseudo-group name, or when the Admin account still verifies against the password "Admin".
 * Create, edit and delete actions open in modals. Create links set RefreshOnClose, and each delete
 * button points UpdateOnClose at its own table. Export and import modals are offered through the
 * top-right multi-button link.
 */
#nullable enable

using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn;
using Privobex.Otter.WebApplication.Pages.Administration.Security.Users;
using Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security;

[CanonicalUrl("/administration/security/users")]
[PageTitle(PageTitle)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class BuiltInUsersAndGroupsPage : SecurityPageBase
{
    public const string PageTitle = "Built-In Users & Groups";

    /// <summary>
    /// Pseudo-user names taken from UserDirectory. Both tables compare against them with
    /// OrdinalIgnoreCase, so stored names that differ only in letter case still match.
    /// </summary>
    internal static IEnumerable<string> ReservedUserNames { get; } = [UserDirectory.AnonymousUser.Name, UserDirectory.ApiKeyUser.Name];
    /// <summary>
    /// Pseudo-group names. They are checked against user names as well as group names, so a user
    /// that takes one of these names is flagged too.
    /// </summary>
    internal static IEnumerable<string> ReservedGroupNames { get; } = [UserDirectory.EveryoneGroup.Name, UserDirectory.AuthenticatedGroup.Name];

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BuiltInUsersAndGroupsPage>();

    protected override void AddMainContent(IList<ISimpleControl> mainContent)
    {
        // Both lists are handed to both table builders. The groups list holds membership rows,
        // each with a User_Name and a Group_Name, and both joins rely on those fields.
        var users = DB.Users_GetUsers(null);
        var groups = DB.Users_GetUserGroups(null);

        mainContent.Add(
            new InfoBox(InfoBoxType.Warning, new P("Built-in User Sign-On disabled, which means users won't be able to log-in with these username/passwords. ",
                "You can re-enable the Built-in Users Directory these on the ",
                new A(ManageUserDirectoriesPage.BuildUrl(), "user directories page"),
                ".")
            )
            {
                // The warning box is rendered only while the built-in directory is inactive.
                Visible = !WebSecurity.BuiltInActive
            },
            new TwoColumnContainer(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Users",
                        new ModalHyperLink(CreateOrEditUserPage.BuildUrl(null), "create user") { RefreshOnClose = true }
                    ),
                    CreateUsersTable(users, groups)
                ),
                new TitledContainer(
                    new TitledContainerHeading(
                        "Groups",
                        new ModalHyperLink(CreateOrEditGroupPage.BuildUrl(null), "create group") { RefreshOnClose = true }
                    ),
                    CreateGroupsTable(users, groups)
                )
            )
        );
    }

    protected override MultiButtonLink? GetTopRightMultiButtonLink()
    {
        return new MultiButtonLink(
            new ModalHyperLink(ExportUsersAndGroupsPage.BuildUrl(false), "Export Users & Groups"),
            new ModalHyperLink(ImportUsersAndGroupsPage.BuildUrl(), "Import Users & Groups")
        );
    }

    private static AhTable CreateUsersTable(IList<Tables.Users> usersList, IList<UserGroups> groupsList)
    {
        // A group join gives each user the membership rows whose User_Name matches. A user with no
        // memberships therefore still gets a row with an empty group list, instead of being
        // dropped as an inner join would do.
        var rows = from u in usersList
                   join g in groupsList on u.User_Name equals g.User_Name into userGroups
                   orderby u.User_Name
                   select new
                   {
                       u.User_Name,
                       u.Display_Name,
                       isDefaultAdmin = u.User_Name == "Admin" && BuiltInDirectory.CheckPassword("Admin", u.Password_Bytes, u.Salt_Bytes),
                       UserGroups = userGroups.Select(g => g.Group_Name).OrderBy(g => g).ToList()
                  };

        var table = new AhTable(
            new AhTableHeaderRow(
                "Name",
                "Display Name",
                new AhTableHeaderCell() { Width = 50 }
            )
        )
        {
            ID = "tblUsers"
        };

        foreach (var user in rows)
        {
            // The name starts as a modal link to the edit page. The branches below may wrap it in
            // an InfoBlock, and only a name that is not flagged receives the button styling
            // classes.
            Element name = AhControls.ToModalLink(new A(CreateOrEditUserPage.BuildUrl(user.User_Name), user.User_Name), table);

            // The checks are exclusive and ordered: a reserved user name (error) wins over a
            // reserved group name (warning), which wins over the default-Admin warning. A flagged
            // row therefore shows a single message.
            if (ReservedUserNames.Contains(user.User_Name, StringComparer.OrdinalIgnoreCase))
            {
                name = new InfoBlock(name)
                {
                    BlockType = InfoBlockType.Error,
                    Title = "This user name is reserved for an internal pseudo-user. The hard-coded behavior of the internal user will take precedence."
                };
            }
            else if (ReservedGroupNames.Contains(user.User_Name, StringComparer.OrdinalIgnoreCase))
            {
                name = new InfoBlock(name)
                {
                    BlockType = InfoBlockType.Warning,
                    Title = "This is a reserved group name. A user with this name may cause hard-to-diagnose issues."
                };
            }
            else if (user.isDefaultAdmin)
            {
                name = new InfoBlock(name)
                {
                    BlockType = InfoBlockType.Warning,
                    Title = "Password is \"Admin\" - this is the default Admin account, and isn't secure at all."
                };
            }
            else
            {
                name.Classes.AddRange(["button", "solid", "grey", "default-hovered", "user"]);
            }

            // Display_Name may be null, and an empty string keeps the cell in place. The delete
            // modal's UpdateOnClose targets this table, so closing it updates the users table.
            table.AddRow(
                new AhTableRow(
                    name,
                    user.Display_Name ?? "",
                    new ActionButtonContainer(
                        new SmallDeleteButton(null)
                        {
                            Href = DeleteUserPage.BuildUrl(user.User_Name),
                            UpdateOnClose = table,
                            ModalWidth = 350,
                            ModalHeight = 200
                        }
                    )
                )
            );
        }

        return table;
    }

    private static AhTable CreateGroupsTable(IList<Tables.Users> usersList, IList<UserGroups> groupsList)
    {
        // Groups come from a separate DB.Users_GetGroups call rather than from the membership
        // list, so a group with no members still gets a row. The group join then attaches its
        // membership rows, which leaves an empty Users list for such a group.
        var rows = from g in DB.Users_GetGroups()
                   join u in groupsList on g.Group_Name equals u.Group_Name into groupUsers
                   orderby g.Group_Name
                   select new
                   {
                       g.Group_Name,
                       Users = groupUsers.Select(u => u.User_Name).OrderBy(u => u).ToList()
                   };

        var table = new AhTable(
            new AhTableHeaderRow(
                "Name",
                new AhTableHeaderCell("Members") { Width = 350 },
                new AhTableHeaderCell() { Width = 50 }
            )
        )
        {
            ID = "tblGroups"
        };

        foreach (var group in rows)
        {
            var cell = new AhTableCell(
                new InlineButtonContainer(
                    new UserGroupButtonLink(group.Group_Name)
                ) { Small = true }
            );

            // Unlike the users table, these two reserved-name checks are independent. A name found
            // in both lists would show both boxes beneath the group button.
            if (ReservedGroupNames.Contains(group.Group_Name, StringComparer.OrdinalIgnoreCase))
            {
                cell.Controls.Add(
                    InfoBox.Warning("This group name is reserved for an internal pseudo-group. The hard-coded behavior of the internal group will take precedence.")
                );
            }

            if (ReservedUserNames.Contains(group.Group_Name, StringComparer.OrdinalIgnoreCase))
            {
                cell.Controls.Add(
                    InfoBox.Error("This is a reserved user name. A group with this name may cause hard-to-diagnose issues.")
                );
            }

            table.AddRow(
                new AhTableRow(
                    cell,
                    new AhTableCell(
                        from u in @group.Users
                        select AhControls.ToModalLink(
                            new A(CreateOrEditUserPage.BuildUrl(u), u)
                            {
                                Classes = { "button", "solid", "grey", "default-hovered", "user" },
                                Style = "margin-right: 8px;"
                            }
                        )
                    ),
                    new ActionButtonContainer(
                        new SmallDeleteButton(null)
                        {
                            Href = DeleteGroupPage.BuildUrl(group.Group_Name),
                            UpdateOnClose = table,
                            ModalWidth = 350,
                            ModalHeight = 200
                        }
                    )
                )
            );
        }

        return table;
    }
}
