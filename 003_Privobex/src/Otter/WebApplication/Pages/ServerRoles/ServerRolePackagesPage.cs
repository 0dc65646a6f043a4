/*
 * Shows the packages collected for one server role, with one titled table per package type per
 * server. Servers the current user may not view in any of their environments are left out. When no
 * server remains, an info box explains that nothing is recorded.
 */
using Privobex.Otter.Data;
using Privobex.Otter.Web.Security;
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles
{
    [PageTitle("Server Role Packages")]
    [CanonicalUrl("/roles/packages")]
    internal sealed class ServerRolePackagesPage : ServerRolePageBase
    {
        public static string BuildUrl(int serverRoleId) => BuildUrl<ServerRolePackagesPage>(Arg("ServerRoleId", serverRoleId));

        protected override void CreateChildControls()
        {
            var mainContainer = new Div();

            // Stays true until a server passes the permission check. It decides whether the
            // empty-state info box is added.
            var show = true;

            using (var dbContext = new DB.Context())
            {
                // Sorting by server name before ToLookup keeps the groups in name order, because a
                // lookup yields keys in order of first appearance. Keying by Server_Id keeps
                // servers that share a name apart.
                var packages = dbContext.ServerPackages_GetPackages()
                    .Where(p => p.CollectedFor_ServerRole_Id == this.ServerRoleId)
                    .OrderBy(p => p.Server_Name)
                    .ToLookup(p => p.Server_Id);

                // Maps each server to its environments. Indexing with a server that has none
                // yields an empty sequence rather than throwing.
                var serversInEnvironmentIds = dbContext.EnvironmentServers_GetEnvironmentServers()
                    .ToLookup(e => e.Server_Id, e => e.Environment_Id);

                foreach (var serverPackages in packages)
                {
                    // Skipped servers neither render tables nor count toward hiding the info box.
                    if (!WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Servers_View, serversInEnvironmentIds[serverPackages.Key]))
                        continue;

                    show = false;

                    // Lookup groups are never empty, so First() always finds a row.
                    var serverName = serverPackages.First().Server_Name;

                    // Type names are grouped ignoring case, so "Abc" and "ABC" share one table
                    // whose heading uses the first spelling seen.
                    foreach (var package in serverPackages.GroupBy(p => p.PackageType_Name, StringComparer.OrdinalIgnoreCase).OrderBy(t => t.Key))
                    {
                        mainContainer.Controls.Add(
                            new TitledContainer(
                                new TitledContainerHeading($"{package.Key} Packages on {serverName}"),
                                new StyledTable(
                                    new StyledTableHeaderRow("Name", "Version", "Collected", "Details URL", ""),
                                    from p in package
                                    select Pages.Servers.ServerPackagesPage.CreatePackageRow(p)
                                )
                            )
                        );
                    }
                }
            }

            if (show)
            {
                mainContainer.Controls.Add(
                    InfoBox.Info(
                        new P("There are no package installations recorded for any server associated with this role."),
                        new P("Installed packages are a special kind of server configuration that can be tracked by certain collect and ", "ensure operations, such as Ensure-Package or Collect-PSModules.")
                    )
                );
            }

            // Breadcrumbs lead to the roles overview and this role's details. The tabs mark
            // Packages above the tables or info box.
            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb
                        {
                            { "Server Roles", ServerRolesOverviewPage.BuildUrl() },
                            { this.ServerRole.ServerRole_Name, ServerRoleDetailsPage.BuildUrl(this.ServerRoleId) }
                        },
                        new H1("Server Role Packages")
                    )
                ),
                new ContentContainer(
                    new ServerRoleTabs(this.ServerRoleId, ServerRoleTabs.SelectedTab.Packages),
                    mainContainer
                )
            );

        }
    }
}
