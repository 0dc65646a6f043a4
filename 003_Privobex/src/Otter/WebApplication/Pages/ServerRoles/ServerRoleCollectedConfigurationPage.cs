using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.ServerConfiguration;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles;

/// <summary>
/// The configuration that the role's servers last reported for this role, one table per configuration type.
/// </summary>
[PageTitle("Current Configuration")]
[CanonicalUrl("/roles/configuration")]
[SecuredTaskRequired(OtterSecuredTask.Servers_View)]
internal sealed class ServerRoleCollectedConfigurationPage : ServerRolePageBase
{
    public static string BuildUrl(string serverRoleName) => HttpArgumentProvider.BuildUrl<ServerRoleCollectedConfigurationPage>(Arg("ServerRoleName", serverRoleName));

    protected override IEnumerable<ISimpleControl> BuildMainContentControls()
    {
        var roleId = this.ServerRole.ServerRole_Id;
        var configurations = DB.ServerRoles_GetServerRoleServers(roleId.ToString())
            .SelectMany(s => DB.Servers_GetServer(s.Server_Id).ServerConfigurations_Extended)
            .Where(c => c.CollectedFor_ServerRole_Id == roleId)
            .ToList();

        if (configurations.Count == 0)
            return [new InfoBlock("No configuration has been collected for this role.") { BlockType = InfoBlockType.Information, Solid = false }];

        return configurations
            .GroupBy(c => c.ServerConfigurationType_Name)
            .Select(
                g => new TitledContainer(
                    new TitledContainerHeading(g.Key),
                    new StyledTable(
                        new StyledTableHeaderRow("Server", "Name", "Status", "Collected"),
                        g.Select(
                            c => new StyledTableRow(
                                new InlineButtonContainer(new ServerButtonLink(c.Server_Name)) { Small = true },
                                new ModalHyperLink(ConfigurationDetailsPage.BuildUrl(c.Server_Id, g.Key, c.ServerConfigurationKey_Name), c.ServerConfigurationKey_Name),
                                c.DriftDetected_Indicator ? InfoBlock.Drifted("Drifted") : InfoBlock.Success("Current"),
                                new A(ExecutionDetailsPage.BuildUrl(c.CollectedOn_Execution_Id), WUtil.FormatUtcDateTime(c.CollectedOn_Execution_Start_Date, DateTimeFormat.Full))
                            )
                        )
                    )
                )
            );
    }
}
