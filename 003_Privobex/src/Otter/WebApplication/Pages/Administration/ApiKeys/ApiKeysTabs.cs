/*
 * Renders the two-tab strip shared by the API keys overview and access logs pages, marking the tab
 * that matches the caller's SelectedTab as selected. The logs tab links with no key id, so it
 * opens the unfiltered list.
 */
using Privobex.Otter.WebApplication.Pages.Administration.ApiKeys;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages.Administration.ApiKeys;

internal sealed class ApiKeysTabs : SimplePageControl
{
    public enum SelectedTab { ApiKeys, ApiKeyLogs }

    public ApiKeysTabs(SelectedTab selectedTab)
    {
        this.Controls.Add(
            new HollowTabs(
                new Tab(new A(ApiKeysOverviewPage.BuildUrl(), "API Keys"), selectedTab == SelectedTab.ApiKeys),
                new Tab(new A(ApiKeyLogsPage.BuildUrl(), "Access Logs"), selectedTab == SelectedTab.ApiKeyLogs)
            )
        );
    }
}
