/*
 * Renders an admin page, open only to holders of Admin_ConfigureOtter, that lists every role from
 * DB.Security_GetRoles in a three-column table. Each row's name opens the role editor in a modal,
 * and its delete button links to that role's delete page. A button below the table opens the same
 * editor with no id to create a custom role.
 */
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.Security;
using Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security;

[PageTitle("Customize Tasks")]
[CanonicalUrl("/administration/security/customize-tasks")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class RolesOverviewPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RolesOverviewPage>();

    protected override void CreateChildControls()
    {
        // The third header cell has no text; it sits above the right-aligned delete buttons that
        // each row adds.
        var standardRolesTable = new StyledTable(new StyledTableHeaderRow(
            new StyledTableHeaderCell("Task") { Style = "width: 200px" },
            "Description",
            new StyledTableHeaderCell { Style = "width:50px" }
        ));
        // Adds one row per role, in the order the query returns them; if there are no roles, only
        // the header row is shown.
        foreach (var role in DB.Security_GetRoles())
            standardRolesTable.Rows.Add(new StyledTableRow(
                new ModalHyperLink(EditRolePage.BuildUrl(role.Role_Id), role.Role_Name),
                role.Role_Description,
                new StyledTableCell(new SmallDeleteButton(DeleteRolePage.BuildUrl(role.Role_Id))) { Style = "text-align:right;" }
            ));

        // The banner's extra breadcrumb link goes to the tasks page, not to this page.
        this.MainContent.Add(
            new OtterAdminBanner(this.Title)
                .Add("Security", TasksPage.BuildUrl()),
            new ContentContainer(
                new BorderBox(standardRolesTable),
                new ActionButtonContainer(
                    new OpenModalButtonLink(EditRolePage.BuildUrl(), "Create Custom Task")
                )
            )
        );
    }
}
