/*
 * Abstract base for pages that show one raft item, identified by the RaftItemId bound from the
 * query string. RaftId, ItemName and ItemType are all read from that single identifier.
 * CreateRaftAsync opens the repository for the item's raft. CreateBannerControl builds a
 * breadcrumb banner whose links depend on the section the user came from.
 */
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.RaftRepositories;
using static Privobex.Otter.Data.DB;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Otter.WebApplication.Pages.Scripts;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Security;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

internal abstract class RaftItemPage : OtterSimplePage
{
    /// <summary>
    /// The attribute fills this from the request's query string, so derived pages read the item's
    /// raft, name and type through the properties below.
    /// </summary>
    [RaftItemIdQueryStringArgument]
    public RaftItemId RaftItemId { get; set; }

    protected RaftId RaftId => this.RaftItemId.RaftId;
    protected string ItemName => this.RaftItemId.ItemName;
    protected RaftItemType ItemType => this.RaftItemId.ItemType;

    /// <summary>
    /// The result may be null, so callers must check for it before use.
    /// </summary>
    protected Task<RaftRepository2?> CreateRaftAsync() => Privobex.Otter.Factory.CreateRaftAsync(this.RaftId);

    /// <summary>
    /// The caller's banner sections are passed in first, and breadcrumb links are then added
    /// according to viewSource.
    /// </summary>
    protected ISimpleControl CreateBannerControl(string title, ListRaftItemVersionsViewSource viewSource, params BannerSection[] bannerSections)
    {
        var banner = new OtterBanner(title, bannerSections);

        // Any value not matched by the four checks below falls through to the Scripts link.
        if (viewSource == ListRaftItemVersionsViewSource.Admin)
        {
            banner.Add("Administration", AdministrationOverviewPage.BuildUrl());
            banner.Add("Rafts", ListRaftsPage.BuildUrl());
            banner.Add("Items", ListRaftItemsPage.BuildUrl(this.RaftId));
        }
        else if (viewSource == ListRaftItemVersionsViewSource.TextTemplate)
        {
            banner.Add("Text Templates", ListScriptsPage.BuildUrl());
        }
        else if (viewSource == ListRaftItemVersionsViewSource.Other)
        {
            // This links to the same scripts list as the text templates branch, but under a
            // different label.
            banner.Add("Other Files", ListScriptsPage.BuildUrl());
        }
        else if (viewSource == ListRaftItemVersionsViewSource.ConfigurationPlan)
        {
            // For a server role named "web", this adds "Server Roles" and then "web", which links
            // to that role's details page. Any other item type gets only the Servers link.
            if (this.ItemType == RaftItemType.ServerRole)
            {
                banner.Add("Server Roles", ListServerRolesPage.BuildUrl());
                banner.Add(this.ItemName, ServerRoleDetailsPage.BuildUrl(this.ItemName));
            }
            else
            {
                banner.Add("Servers", ListServersPage.BuildUrl());
            }
        }
        else
        {
            banner.Add("Scripts", ListScriptsPage.BuildUrl());
        }

        return banner;
    }
}
