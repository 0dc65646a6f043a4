using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Variables;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles;

/// <summary>
/// Overview of one server role: its details, dependencies, variables and assigned servers, under the
/// configuration status that <see cref="ServerRolePageBase"/> shows.
/// </summary>
[PageTitle("Server Role")]
[CanonicalUrl("/roles/role")]
[SecuredTaskRequired(OtterSecuredTask.Servers_View)]
internal sealed class ServerRoleDetailsPage : ServerRolePageBase
{
    public static string BuildUrl(string serverRoleName) => HttpArgumentProvider.BuildUrl<ServerRoleDetailsPage>(Arg("ServerRoleName", serverRoleName));

    protected override IEnumerable<ISimpleControl> BuildMainContentControls()
    {
        var role = this.ServerRole;
        bool canManage = WebUserContext.CanPerformTask(OtterSecuredTask.Roles_Manage) && !OtterConfig.InfrastructureSync.Enabled;
        var environments = DB.ServerRoles_GetServerRolesEnvironments(null, role.ServerRole_Id);
        var dependencies = DB.ServerRoles_GetServerRoleDependencies(role.ServerRole_Id);
        var servers = DB.ServerRoles_GetServerRoleServers(role.ServerRole_Id.ToString());

        var details = new TitledContainer(
            new TitledContainerHeading("Details", new ModalHyperLink(EditServerRolePage.BuildUrl(role.ServerRole_Id), "edit") { Visible = canManage }),
            new AhTable(
                new AhTableRow("Description:", AH.CoalesceString(role.Description_Text, "none")),
                new AhTableRow("Raft:", AH.CoalesceString(role.Raft_Name, RaftRepository2.DefaultName)),
                new AhTableRow("Environments:", new InlineButtonContainer(environments.Select(e => new EnvironmentButtonLink(e)), new I("none") { Visible = environments.Count == 0 }) { Small = true }),
                new AhTableRow(
                    "Depends on:",
                    new AhTableCell(
                        new InlineButtonContainer(dependencies.Select(d => new ServerRoleButtonLink(d.DependsOn_ServerRole_Name)), new I("none") { Visible = dependencies.Count == 0 }) { Small = true },
                        new ModalHyperLink(EditServerRoleDependenciesPage.BuildUrl(role.ServerRole_Id), " (change)") { Visible = canManage }
                    )
                )
            )
        );

        yield return new TwoColumnContainer(details, new VariableSummary(new OtterContext(serverRoleId: role.ServerRole_Id)));
        yield return new TitledContainer(
            new TitledContainerHeading("Assigned Servers", new ModalHyperLink(AssignServersPage.BuildUrl(role.ServerRole_Id), "assign servers") { Visible = canManage }),
            new InlineButtonContainer(servers.Select(s => new ServerButtonLink(s)), new I("No servers are assigned to this role.") { Visible = servers.Count == 0 }) { Small = true }
        );
    }
}
