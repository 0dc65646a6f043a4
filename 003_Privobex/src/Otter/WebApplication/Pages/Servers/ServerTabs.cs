/*
 * Renders the tab strip shared by the server pages. It finds the current server on either a
 * ServerPageBase or a ServerExecutionsPage, and it marks as active the tab whose page type matches
 * the hosting page. Both configuration tabs appear only when configuration drift is licensed and
 * the server's routine configuration usage code is not "N". If no server can be found, the control
 * stays empty.
 */
using Privobex.Otter.Licensing;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.Otter.WebApplication.Pages.Servers;

internal sealed class ServerTabs : SimplePageControl
{
    public ServerTabs(OtterSimplePage page)
    {
        // Any other page type gives null here, and then no tabs are added.
        var server = (page as ServerPageBase)?.Server ?? (page as ServerExecutionsPage)?.Server;
        if (server == null)
            return;

        // Example: when drift is supported and the code is "N", this gives false and hides both
        // configuration tabs. Any other code, null included, shows them.
        var showConfigTabs = LicensingInformation.ConfigurationDriftSupported && server.RoutineConfigurationUsage_Code != "N";

        this.Controls.Add(
            new SolidTabs(
                new Tab(
                    new SimpleHtml.A(
                        ServerDetailsPage.BuildUrl(server.Server_Name),
                        "Overview"
                    ),
                    isActive: page is ServerDetailsPage
                ),
                new Tab(
                    new SimpleHtml.A(
                        ServerDesiredConfigurationPage.BuildUrl(server.Server_Name),
                        "Desired Configuration"
                    ),
                    isActive: page is ServerDesiredConfigurationPage
                )
                {
                    Visible = showConfigTabs
                },
                new Tab(
                    new SimpleHtml.A(
                        ServerConfigurationDetailsPage.BuildUrl(server.Server_Name),
                        "Current Configuration"
                    ),
                    isActive: page is ServerConfigurationDetailsPage
                )
                {
                    Visible = showConfigTabs
                },
                new Tab(
                    new SimpleHtml.A(
                        ServerPackagesPage.BuildUrl(server.Server_Name),
                        "Installed Packages & Containers"
                    ),
                    isActive: page is ServerPackagesPage
                ),
                new Tab(
                    new SimpleHtml.A(
                        ServerExecutionsPage.BuildUrl(server.Server_Name),
                        "Executions"
                    ),
                    isActive: page is ServerExecutionsPage
                )
            )
        );
    }
}
