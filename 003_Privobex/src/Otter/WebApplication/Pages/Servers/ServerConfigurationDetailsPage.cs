/*
 * Shows every configuration value collected for the current server, grouped into one titled table
 * per configuration type. Roles are loaded once up front so each row can show a link to the role
 * it was collected for. If no server resolves, the page redirects to the server list instead of
 * rendering. The page's own stylesheet is attached separately through the side-by-side resource
 * hook.
 */
using System.Runtime.CompilerServices;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Pages.ServerConfiguration;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Otter.Web;
using Privobex.Web.HttpArgs;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.WebApplication.Pages.Servers;

[PageTitle("Server Configuration Details")]
[CanonicalUrl("/servers/configuration")]
[SecuredTaskRequired(OtterSecuredTask.Servers_View)]
internal sealed class ServerConfigurationDetailsPage : ServerPageBase
{
    /// <summary>
    /// The server name travels as the "ServerName" argument of this page's canonical URL.
    /// </summary>
    public static string BuildUrl(string serverName)
    {
        return HttpArgumentProvider.BuildUrl<ServerConfigurationDetailsPage>(
            Arg("ServerName", serverName)
        );
    }

    protected override void CreateChildControls()
    {
        var info = this.ServerInfo;
        var s = this.Server;
        var configurations = info.ServerConfigurations_Extended;
        // Indexing roles by id lets each row find its role with a dictionary lookup rather than a
        // query per row.
        var rolesById = ServerRoles_GetServerRolesSlim().ToDictionary(r => r.ServerRole_Id);

        if (s == null)
        {
            Context.Response.Redirect(ListServersPage.BuildUrl());
            return;
        }

        // Each distinct type name becomes one container. For example, two "A" values and one "B"
        // value give two tables: "A" with two rows and "B" with one.
        var list = configurations.GroupBy(c => c.ServerConfigurationType_Name)
            .Select(
                g => new TitledContainer(
                    new TitledContainerHeading(g.Key),
                    new StyledTable(
                        new StyledTableHeaderRow("Name", "Source Role", "Status", "Collected"),
                        g.Select(
                            c => new StyledTableRow(
                                new ModalHyperLink(
                                    ConfigurationDetailsPage.BuildUrl(Server.Server_Id, g.Key, c.ServerConfigurationKey_Name),
                                    c.ServerConfigurationKey_Name
                                ),
                                new InlineButtonContainer(GetRoleButton(rolesById, c.CollectedFor_ServerRole_Id)) { Small = true },
                                c.DriftDetected_Indicator
                                    ? InfoBlock.Drifted("Drifted")
                                    : InfoBlock.Success("Current"),
                                new A()
                                {
                                    Href = ExecutionDetailsPage.BuildUrl(c.CollectedOn_Execution_Id),
                                    InnerText = WUtil.FormatUtcDateTime(c.CollectedOn_Execution_Start_Date, DateTimeFormat.Full)
                                }
                            )
                        )
                    )
                )
            );

        // The breadcrumb leads back to the server list and the server's details page, and the tabs
        // sit above the grouped tables.
        this.MainContent.Add(
            new OtterBanner("Configuration Details")
            {
                { "Servers", ListServersPage.BuildUrl() },
                { s.Server_Name, ServerDetailsPage.BuildUrl(s.Server_Name) }
            },
            new ContentContainer(
                new ServerTabs(this),
                list
            )
        );
    }

    private object GetRoleButton(Dictionary<int, Data.Tables.ServerRoles_Slim> rolesById, int? roleId)
    {
        // A null role id is looked up as 0, and any id missing from the dictionary yields a null
        // role, shown as the plain text "-".
        var role = rolesById.GetValueOrDefault(roleId ?? 0);
        return role == null ? "-" : new ServerRoleButtonLink(role);
    }

    protected override void AddSideBySideResources()
    {
        IncludeClientResource(
            new StylesheetResource("~/Pages/Servers/ServerConfigurationDetailsPage.psx.css")
        );
    }
}
