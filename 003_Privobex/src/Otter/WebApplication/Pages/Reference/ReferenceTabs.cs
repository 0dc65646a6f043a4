/*
 * Renders one row of tabs linking to the four reference pages, marking as selected the tab that
 * matches the SelectedTab value passed in.
 */
using Privobex.Otter.WebApplication.Pages.Reference;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages.Reference;

internal sealed class ReferenceTabs : SimplePageControl
{
    public ReferenceTabs(SelectedTab selected)
    {
        this.Controls
        .Add(new HollowTabs(
            new Tab(new A(ReferenceOverviewPage.BuildUrl(), "Reference Overview"), selected == SelectedTab.Overview),
            new Tab(new A(OperationsListingPage.BuildUrl(), "Operations"), selected == SelectedTab.Operations),
            new Tab(new A(FunctionsListingPage.BuildUrl(), "Functions"), selected == SelectedTab.Functions),
            new Tab(new A(ApiReferencePage.BuildUrl(), "API"), selected == SelectedTab.Api)
        ));
    }

    /// <summary>
    /// Each value selects exactly one tab in the constructor, so a new value also needs its own Tab
    /// entry there.
    /// </summary>
    public enum SelectedTab
    {
        Overview,
        Operations,
        Functions,
        Api,
    }
}
