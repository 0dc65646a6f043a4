/*
 * Admin page listing the raw items of one raft, which is the default raft when no id is given. It
 * creates the raft through Factory, synchronizes it first if it supports that, then reads its
 * items, optionally filtered by type and limited by Count. Each row links to the item editor and
 * to the item's version list opened in admin context. Raft, count and type selectors are each
 * shared between a filter in the head content and a section in the banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[PageTitle("View Raw Raft Items")]
[CanonicalUrl("/rafts/items")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ListRaftItemsPage : OtterSimplePage
{
    /// <summary>
    /// Without a query argument, the page shows the default raft.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; } = RaftId.DefaultRaftId;
    [QueryStringArgument(IsOptional = true)]
    public int? Count { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public RaftItemType? Type { get; set; }

    /// <summary>
    /// A null id maps to the default raft, so the generated link always names a raft.
    /// </summary>
    public static string BuildUrl(RaftId? raftId = null) => HttpArgumentProvider.BuildUrl<ListRaftItemsPage>(Arg(nameof(RaftId), raftId ?? RaftId.DefaultRaftId));

    protected override async Task CreateChildControlsAsync()
    {
        // The using declaration disposes the raft when the method ends.
        using var raft = await Factory.CreateRaftAsync(RaftId);
        
        // Items are read only after synchronization completes, so the list reflects the synced
        // state.
        if (raft is ISyncRaft syncRaft)
            await syncRaft.SynchronizeAsync();

        // The type filter is applied before Take, so Count limits the filtered items and not the
        // whole raft.
        var items = this.Type == null ? raft.GetRaftItems() : raft.GetRaftItems(this.Type.Value);
        if (this.Count != null)
            items = items.Take(this.Count.Value);

        var theTable = new StyledTable(new StyledTableHeaderRow("Name", "Type", "Version", "Size", "Last Modified"));

        foreach (var item in items)
        {
            theTable.Rows.Add(new StyledTableRow(
                new A(EditRaftItemPage.BuildUrl(RaftItemId.FromRaftItem(item, RaftId)), item.ItemName),
                item.ItemType,
                new A(ListRaftItemVersionsPage.BuildUrl(RaftItemId.FromRaftItem(item, RaftId), ListRaftItemVersionsViewSource.Admin), item.ItemVersion),
                Math.Ceiling(item.ItemSize.GetValueOrDefault() / 1024d) + "k",
                WUtil.FormatFriendlyUserActionTime(item.ModifiedByUser, item.LastWriteTime.UtcDateTime)
            ));
        }

        // The header row counts as one row, so a count of 1 means no items matched. The
        // placeholder cell spans all five columns.
        if (theTable.Rows.Count == 1) // one row for header
            theTable.Rows.Add(new StyledTableRow(new StyledTableCell("No items with the selected filters.") { ColumnSpan = 5 }));

        var countSelector = new Select(new[] { 50, 100, 250, 500, 1000 }.Select(n => new Option(n.ToString())), new Option("all", string.Empty));
        // The type options are the enum names, after an "any" option with an empty value.
        var typeSelector = new Select(new Option("any", string.Empty), System.Enum.GetNames<RaftItemType>().Select(s => new Option(s)));
        // The raft options use each raft's name as the label and its id as the value.
        var raftSelector = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString())));

        this.HeadContent.Add(
            new SimpleFilter(
                theTable
            ) {
                { nameof(this.RaftId), raftSelector }, { nameof(this.Count), countSelector }, { nameof(this.Type), typeSelector }
            }
        );
        // The banner links back to the administration overview and the raft list.
        AhControls.Add(
            this.MainContent,
            new OtterBanner(
                "Items",
                new BannerSection("Raft:", raftSelector),
                new BannerSection("Count:", countSelector),
                new BannerSection("Item type:", typeSelector)
            ) {
                { "Administration", AdministrationOverviewPage.BuildUrl() },
                { "Rafts", ListRaftsPage.BuildUrl() }
            },
            new ContentContainer(new BorderBox(theTable))
        );
    }
}
