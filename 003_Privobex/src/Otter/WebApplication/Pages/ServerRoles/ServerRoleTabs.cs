/*
 * Builds the underlined tab strip for the server role pages: Overview, Configuration and Packages,
 * each linking to that page for the given role id.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles
{
    internal sealed class ServerRoleTabs : SimpleVirtualCompositeControl
    {
        public ServerRoleTabs(int serverRoleId, SelectedTab selected)
        {
            this.Controls.Add(
                new UnderlinedTabs(
                    new Tab(new A(ServerRoleDetailsPage.BuildUrl(serverRoleId), "Overview"), selected == SelectedTab.Overview),
                    new Tab(new A(ServerRoleConfigurationDetailsPage.BuildUrl(serverRoleId), "Configuration"), selected == SelectedTab.Configuration),
                    new Tab(new A(ServerRolePackagesPage.BuildUrl(serverRoleId), "Packages"), selected == SelectedTab.Packages)
                )
            );
        }

        /// <summary>
        /// Picks the tab to highlight. Each Tab compares its own member with the selected value, so
        /// exactly one of the three is marked.
        /// </summary>
        public enum SelectedTab
        {
            Overview,
            Configuration,
            Packages
        }
    }
}
