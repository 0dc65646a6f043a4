/*
 * Shows the raw text of one raft item at a requested version in a popup window. The item id comes
 * from the RaftItemPage base and the version from the query string. Both are passed to
 * RaftItems.GetItemAsync, and the title is built from the returned name, item type and version.
 */
using Privobex.Otter.Data;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[CanonicalUrl("/rafts/items/view")]
[PageTitle("View Raw Raft Item")]
[SecuredTaskRequired(OtterSecuredTask.OrchestrationPlans_View)]
internal sealed class ViewRaftItemPage : RaftItemPage
{
    public static string BuildUrl(RaftItemId raftItemId, string version) => HttpArgumentProvider.BuildUrl<ViewRaftItemPage>(Arg(nameof(RaftItemId), raftItemId), Arg(nameof(Version), version));

    [QueryStringArgument]
    public string Version { get; set; }

    protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

    protected override async Task CreateChildControlsAsync()
    {
        var loadResult = await RaftItems.GetItemAsync(this.RaftItemId, this.Version);
        this.Title = $"{loadResult.ItemName} ({loadResult.RaftItemId.ItemType}) #{this.Version}";

        // The content is read only when the load result reports that the item exists; otherwise
        // the pre element holds "Item not found".
        this.MainContent.AhControls().Add(
            new StyledTable(
                    new StyledTableRow("Item:", this.Title),
                    new StyledTableRow("Modified:", WUtil.FormatFriendlyUserActionTime(loadResult.ModifiedByUser, loadResult.LastWriteTime.UtcDateTime, DateTimeFormat.Short))
                ),
            
            new Element("pre", loadResult.Exists ? loadResult.Item.ReadAllText() : "Item not found")
        );
    }
}
