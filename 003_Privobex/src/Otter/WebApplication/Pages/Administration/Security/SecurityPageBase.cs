/*
 * Base class for the security administration pages. It builds a tab strip across three security
 * pages, a banner with breadcrumbs, and a content container, and each subclass fills in the
 * content. Subclasses must supply AddMainContent. They may also override
 * GetTopRightMultiButtonLink and CreateBannerSections, which both return null by default.
 */
using Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security;

internal abstract class SecurityPageBase : OtterSimplePage
{
    protected abstract void AddMainContent(IList<ISimpleControl> mainContent);
    /// <summary>
    /// Sealed so that subclasses can change the layout only through the hooks declared in this
    /// class.
    /// </summary>
    protected sealed override void CreateChildControls()
    {
        var tabList = new[]
        {
            (Title: "Domains / User Directories", LinkUrl: ManageUserDirectoriesPage.BuildUrl(), IsSelected: this is ManageUserDirectoriesPage),
            (Title: "Built-In Users & Groups", LinkUrl: BuiltInUsersAndGroupsPage.BuildUrl(), IsSelected: this is BuiltInUsersAndGroupsPage),
            (Title: "Tasks / Permissions", LinkUrl: TasksPage.BuildUrl(), IsSelected: this is TasksPage)
        };

        // Single throws unless exactly one tab matches, so any subclass other than the three page
        // types listed above fails here.
        var selectedTab = tabList.Single(t => t.IsSelected);

        var tabs = new SolidTabs(
            tabList.Select(t => new Tab(t.Title, t.LinkUrl, t.IsSelected))
        );

        var mainContent = new ContentContainer();

        // When a subclass supplies a button, the tabs and the button share one container;
        // otherwise the tabs are added on their own.
        if (GetTopRightMultiButtonLink() is { } topRightButtonLink)
            mainContent.Controls.Add(new TabsAndButtonContainer(tabs, topRightButtonLink));
        else
            mainContent.Controls.Add(tabs);

        // Subclass content is added after the tabs and before CreateBannerSections runs, so that
        // hook receives the filled container.
        this.AddMainContent(mainContent.Controls);

        var banner = new Banner(
            new BannerSection(
                new Breadcrumb
                {
                    { "Administration", AdministrationOverviewPage.BuildUrl() },
                    { "Security", ManageUserDirectoriesPage.BuildUrl() },
                },
                new H1(selectedTab.Title)
            )
        );

        if (CreateBannerSections(mainContent) is { } bannerSections)
            banner.Controls.Add((object[])bannerSections);

        this.MainContent.Add(banner, mainContent);
    }

    protected virtual MultiButtonLink? GetTopRightMultiButtonLink() => null;
    protected virtual BannerSection[]? CreateBannerSections(ContentContainer mainContent) => null;
}
