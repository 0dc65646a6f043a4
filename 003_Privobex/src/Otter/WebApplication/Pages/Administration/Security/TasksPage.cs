/*
 * Renders the administration page that lists each role with the principals granted or denied it,
 * grouped by environment scope, and handles removing a single privilege. AddMainContent reads
 * roles and privileges from the database and joins them in memory. It builds a table with one row
 * per scope per role. Each principal becomes a small delete button that calls RemovePrivilege over
 * AJAX and then reloads the table. A warning box appears only when the Anonymous principal holds
 * Administer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security;

[CanonicalUrl("/administration/security/tasks")]
[PageTitle(PageTitle)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class TasksPage : SecurityPageBase
{
    public const string PageTitle = "Tasks / Permissions";

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<TasksPage>();

    protected override void AddMainContent(IList<ISimpleControl> mainContent)
    {
        var roles = DB.Security_GetRoles();
        var allPrivileges = DB.Security_GetPrivileges();

        // Pairs each role with its privileges grouped by Environment_Name, where null and empty
        // names each form their own group. A role without a name gets a label such as (ID=7).
        var rolesAndPrivileges = roles.Select(role => new
        {
            role,
            rolePrivs = from p in allPrivileges
                        where p.Role_Id == role.Role_Id
                        group p by p.Environment_Name into scopedPrivs
                        select scopedPrivs
        }).Select(a => new
        {
            roleId = a.role.Role_Id,
            roleIsEnvScopable = a.role.EnvironmentScopable_Indicator,
            roleName = a.role.Role_Name ?? $"(ID={a.role.Role_Id})",
            rolePrivs = a.rolePrivs
        });

        // Matches on role and principal names alone. A null result keeps the warning box below
        // hidden.
        var anonAdmin = allPrivileges.FirstOrDefault(p => p.Role_Name == "Administer" && p.Principal_Name == "Anonymous");

        // Builds one principal chip whose delete button passes the privilege ID to RemovePrivilege
        // and then reloads updateOnClose. Type code U gets grey user styling and any other code
        // gets purple group styling. Code D adds the deny class.
        static Element createPrivilegeControl(Element updateOnClose, Privileges_Extended privilege)
        {
            var elem = new Span(privilege.Principal_Name, new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, privilege.Privilege_Id)) { UpdateOnClose = updateOnClose });

            if (privilege.PrincipalType_Code == "U")
                elem.Classes.AddRange(["button", "solid", "grey", "default-hovered", "user"]);
            else
                elem.Classes.AddRange(["button", "solid", "purple", "default-hovered", "group"]);

            if (privilege.PrivilegeType_Code == "D")
                elem.Classes.Add("deny");

            return elem;
        }

        var table = new AhTable(
            new AhTableHeaderRow("Name", "Scope", "Users & Groups")
        ) { Class = "tasks-table" };

        foreach (var item in rolesAndPrivileges)
        {
            var scopes = item.rolePrivs.ToList();

            // A role that is not environment-scopable but has privileges in several scopes is
            // collapsed into one group keyed n/a. For example, two environments become one row.
            // With a single scope, the original key is kept.
            if (!item.roleIsEnvScopable && scopes.Count > 1)
            {
                scopes = scopes.SelectMany(s => s).GroupBy(s => "n/a").ToList();
            }

            var roleCell = new AhTableCell(item.roleName);
            // A role with no privileges still gets one row, with a note spanning the two remaining
            // columns.
            if (scopes.Count == 0)
            {
                table.AddRow(
                    new AhTableRow(
                        roleCell,
                        new AhTableCell(new I("No principals have permissions or restrictions for this task.")) { ColumnSpan = 2, Class = "sep" }
                    )
                );
                continue;
            }
                
            // The role cell spans all of the role's scope rows, so it is added to the first row
            // only. Adding it to every row would shift the other cells.
            if (scopes.Count > 1)
                roleCell.Attributes.Add("rowspan", scopes.Count.ToString());

            bool first = true;
            foreach (var scopedPrivs in scopes)
            {
                var row = new AhTableRow();
                table.AddRow(row);

                if (first)
                {
                    row.Controls.Add(roleCell);
                    first = false;
                }

                // A null or empty scope key is shown as all feeds.
                if (string.IsNullOrEmpty(scopedPrivs.Key))
                {
                    row.Controls.Add(new AhTableCell(new I("all feeds")));
                }
                else
                {
                    row.Controls.Add(new AhTableCell(scopedPrivs.Key));
                }

                var innerBtnContainer = new InlineButtonContainer { Small = true };
                row.Controls.Add(new AhTableCell(innerBtnContainer));

                // Sorting by type code and then name keeps chips of one principal type together.
                foreach (var privs in scopedPrivs.OrderBy(p => p.PrincipalType_Code).ThenBy(p => p.Principal_Name))
                {
                    innerBtnContainer.Controls.Add(createPrivilegeControl(table, privs));
                }
            }
        }

        // The warning is always built but shown only when anonAdmin exists, so the fallback ID 0
        // is used only while the box is hidden. The add links pass G or D to AddPrivilegePage.
        AhControls.Add(
            mainContent,
            new InfoBox(
                [
                    new P(
                        new B("The Anonymous user has been granted Administer access."),
                        "  While this is the default, \"out of the box\" configuration for on-premise installations of Otter, this is intended for demonstration purposes only",
                        " and you should adjust the below configuration to properly secure your instance."
                    ),
                    new ActionButtonContainer(new ActionButtonLink(ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, anonAdmin?.Privilege_Id ?? 0), "Remove Anonymous Access") { RefreshOnClose = true })
                ]
            ) { BoxType = InfoBoxType.Important, Visible = anonAdmin != null },
            new TitledContainer(
                new TitledContainerHeading(
                    PageTitle,
                    new ModalHyperLink(AddPrivilegePage.BuildUrl("G"), "add permission") { UpdateOnClose = table },
                    " | ",
                    new ModalHyperLink(AddPrivilegePage.BuildUrl("D"), "add restriction") { UpdateOnClose = table }
                ),
                table
            )
        );
    }

    protected override MultiButtonLink GetTopRightMultiButtonLink()
    {
        return new MultiButtonLink(
            AhControls.ToModalLink(new A(EffectivePrivilegesPage.BuildUrl(null), "Test Privileges")),
            new ActionHyperLink(ActionHandlerDirective.Create(ClearUserCache), "Clear Cache") { RefreshOnClose = true },
            new A(RolesOverviewPage.BuildUrl(), "Customize Tasks"),
            new ModalHyperLink(ExportPrivilegesPage.BuildUrl(), "Export Tasks"),
            new ModalHyperLink(ImportPrivilegesPage.BuildUrl(), "Import Tasks")
        );
    }

    /// <summary>
    /// Handles an AJAX request to clear cached user data.
    /// </summary>
    [AjaxMethod]
    public static void ClearUserCache() => WebSecurity.ClearCache();

    /// <summary>
    /// Clears the security cache after deleting, so the removal is not masked by cached data. The
    /// attribute also requires the admin task for direct AJAX calls.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    private static async Task RemovePrivilege(int privilegeId)
    {
        await DB.Security_RemovePrivilegeAsync(privilegeId);
        WebSecurity.ClearCache();
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(
            new StylesheetResource("/pages/administration/security/taskspage.cs.css")
        );
    }
}
