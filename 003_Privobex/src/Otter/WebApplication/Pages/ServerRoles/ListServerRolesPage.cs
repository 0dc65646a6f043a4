/*
 * Builds the server roles list page. Roles are searched by the optional EnvironmentId query
 * argument and grouped with every environment they belong to. A role is kept only if the user may
 * manage all of its environments. The optional Status argument is then applied in memory while
 * table rows are built. The two select controls appear in the banner and also drive a SimpleFilter
 * over the same table.
 */
using System;
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles;

[CanonicalUrl("/roles")]
[PageTitle("Server Roles")]
internal sealed class ListServerRolesPage : OtterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public int? EnvironmentId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string Status { get; set; }

    /// <summary>
    /// Both values are passed under the property names via nameof, so they line up with the
    /// query-string arguments this page binds on load.
    /// </summary>
    public static string BuildUrl(int? environmentId = null, string status = null)
    {
        return HttpArgumentProvider.BuildUrl<ListServerRolesPage>(Arg(nameof(EnvironmentId), environmentId), Arg(nameof(Status), status));
    }

    protected override void CreateChildControls()
    {
        bool canManageRoles = WebUserContext.CanPerformTask(OtterSecuredTask.Roles_Manage);
        // Role managers can remediate even without Servers_View, because the OR short-circuits on
        // canManageRoles.
        bool canRemediate = canManageRoles
            || WebUserContext.CanPerformTask(OtterSecuredTask.Servers_View);

        using var db = new DB.Context();
        // Environments are kept only where the user holds Environments_Manage for that specific
        // environment id; their ids form the set each role must fit inside.
        var allEnvs = db.Environments_GetEnvironments()
            .Where(e => WebUserContext.CanPerformTask(OtterSecuredTask.Environments_Manage, e.Environment_Id))
            .ToList();
        var privilegedEnvironmentIds = allEnvs.Select(e => e.Environment_Id).ToHashSet();

        var roles = db.ServerRoles_SearchServerRoles(this.EnvironmentId).ToList();
        // Every environment of each role is fetched, whatever the filter, so the privilege check
        // and the environment list cover all of a role's environments.
        var envsByRole = db.ServerRoles_GetServerRolesEnvironments(null, null).ToList();

        var rowData = roles
            .GroupJoin(envsByRole, r => r.ServerRole_Id, re => re.ServerRole_Id,
                (r, envs) => new { Role = r, Environments = envs })
            .Select(a => new { a.Role, a.Environments, EnvIdSet = a.Environments.Select(e => e.Environment_Id).ToHashSet() })
            .Where(a => a.EnvIdSet.IsSubsetOf(privilegedEnvironmentIds))
            .Select(a => new { a.Role, a.Environments })
            .ToList();

        var table = new StyledTable(new StyledTableHeaderRow("Name", "Status", "Servers", "Environments", ""));
        foreach (var item in rowData)
        {
            var role = item.Role;
            // An empty or null Status shows every row. "HasError" keeps roles whose conflated
            // status reports an error, and any other value must equal the role's status string
            // exactly, matching the option values built below.
            if (!string.IsNullOrEmpty(this.Status))
            {
                var filterStatus = new ConflatedStatus(role);
                if ((this.Status == "HasError" && !filterStatus.HasError) ||
                    (this.Status != "HasError" && this.Status != filterStatus.Status))
                {
                    continue;
                }
            }
            var status = new ConflatedStatus(item.Role);

            // The remediate link needs a drifted status and canRemediate. It sits inside a
            // container that is visible only to role managers while infrastructure sync is off, so
            // both conditions must hold for it to appear.
            table.Rows.Add(new StyledTableRow(
                new InlineButtonContainer(new ServerRoleButtonLink(item.Role)) { Small = true },
                status.CreateInfoBlock(),
                new A(ListServersPage.BuildUrl(serverRoleId: item.Role.ServerRole_Id), item.Role.Servers_Count.ToString()),
                new InlineButtonContainer(item.Environments.Select(e => new EnvironmentButtonLink(e))) { Small = true },
                new ActionButtonContainer(
                    new ModalHyperLink(CreateRemediatingJobPage.BuildUrl(serverRoleId: item.Role.ServerRole_Id), string.Empty) { Visible = status.IsDrifted && canRemediate, Class = "icon run", Title = "Remediate drift..." },
                    new SmallDeleteButton(DeleteServerRolePage.BuildUrl(item.Role.ServerRole_Name))) { Visible = canManageRoles && !OtterConfig.InfrastructureSync.Enabled }
            ));
        }

        // The empty option value means no environment filter, which leaves EnvironmentId null in
        // the search above.
        var environmentList = new Select(new Option("all environments", ""), DB.Environments_GetEnvironments().Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString())));
        var stateList = new Select(
            new Option("any status", ""),
            new Option("any error", "HasError"),
            new Option("Current", ConflatedStatus.Current),
            new Option("Drifted", ConflatedStatus.Drifted),
            new Option("Ready", ConflatedStatus.NoCollection),
            new Option("Disabled", ConflatedStatus.Disabled)
            );

        // The filter keys are the property names, so each select maps onto the matching query
        // argument.
        this.HeadContent.Add(new SimpleFilter(table) { { nameof(EnvironmentId), environmentList }, { nameof(Status), stateList } });

        AhControls.Add(this.MainContent,
            new Banner("Server Roles", new BannerSection("Environment:", environmentList), new BannerSection("Status:", stateList)),
            new ContentContainer(
                new OnboardingUtil(this).CreateOnboardingControls(),
                new InfrastructureSyncWarningBox(),
                new ActionButtonContainer(
                    new OpenModalButtonLink(EditServerRolePage.BuildUrl(), "Create Server Role")
                    ) { Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Roles_Manage) && !OtterConfig.InfrastructureSync.Enabled },
                new BorderBox(table)
                )
            );
    }

    /// <summary>
    /// Requires rights to view servers or manage server roles; rows are further filtered per environment above.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Users who hold Roles_Manage pass without a further check. Everyone else must hold
        // Servers_View, which is the same pair of rights that grants canRemediate.
        if (!WebUserContext.CanPerformTask(OtterSecuredTask.Roles_Manage))
            WebUserContext.ValidatePrivileges(OtterSecuredTask.Servers_View);
    }
}
