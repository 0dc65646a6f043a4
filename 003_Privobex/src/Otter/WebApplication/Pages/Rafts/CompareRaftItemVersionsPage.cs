/*
 * Renders a diff of two stored versions of one raft item, chosen by the SourceVersion and
 * TargetVersion query arguments. CreateChildControlsAsync opens the raft, walks the item's
 * versions once to collect every version label and pick out the two requested ones, and shows an
 * error when the item has no versions or either requested version is missing. Otherwise it builds
 * two version dropdowns and a Monaco diff editor, and registers both dropdowns with a SimpleFilter
 * in the head content under the SourceVersion and TargetVersion names, with the diff panel as its
 * target.
 */
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Extensions;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[CanonicalUrl("/rafts/items/compare")]
[PageTitle("Edit Raw Raft Item")]
[SecuredTaskRequired(OtterSecuredTask.OrchestrationPlans_View)]
internal sealed class CompareRaftItemVersionsPage : RaftItemPage
{
    /// <summary>
    /// Arguments are named after the page's properties so the query string binds back to
    /// RaftItemId, SourceVersion and TargetVersion; ViewSource is not included, so links built here
    /// give the banner its default value.
    /// </summary>
    public static string BuildUrl(RaftItemId raftitemId, string sourceVersion, string targetVersion) => HttpArgumentProvider.BuildUrl<CompareRaftItemVersionsPage>(
        Arg(nameof(RaftItemId), raftitemId),
        Arg(nameof(SourceVersion), sourceVersion),
        Arg(nameof(TargetVersion), targetVersion)
    );

    /// <summary>
    /// When absent, every banner on this page is built with
    /// default(ListRaftItemVersionsViewSource).
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public ListRaftItemVersionsViewSource? ViewSource { get; set; }

    [QueryStringArgument]
    public string? SourceVersion { get; set; }

    [QueryStringArgument]
    public string? TargetVersion { get; set; }

    protected override async Task CreateChildControlsAsync()
    {
        this.Title = "Compare " + this.ItemName + " Versions";
        // The raft is disposed only when the method returns, after ReadAllText has read both
        // versions below.
        using var raft = await this.CreateRaftAsync();

        var allVersions = new List<string>();
        RaftItem2? sourceItem = null;
        RaftItem2? targetItem = null;

        // One pass fills all three results; if both query versions are the same label, sourceItem
        // and targetItem end up as the same item.
        await foreach (var i in raft.GetRaftItemVersionsAsync(this.ItemType, this.ItemName!))
        {
            allVersions.Add(i.ItemVersion!);
            if (i.ItemVersion == this.SourceVersion)
                sourceItem = i;

            if (i.ItemVersion == this.TargetVersion)
                targetItem = i;
        }

        // No versions at all means the item itself does not exist, so a single error replaces the
        // per-version errors.
        if (!allVersions.Any())
        {
            this.MainContent.Add(
                this.CreateBannerControl(this.Title!, this.ViewSource ?? default),
                new ContentContainer(InfoBox.Error(this.ItemName + " does not exist."))
            );
        }
        else if (sourceItem == null || targetItem == null)
        {
            // Both boxes are always added, and Visible hides the one whose version was found, so
            // one or two errors appear.
            this.MainContent.Add(
                this.CreateBannerControl(this.Title!, this.ViewSource ?? default),
                new ContentContainer(
                    new InfoBox(InfoBoxType.Error, this.ItemName + " v" + this.SourceVersion + " does not exist.") { Visible = sourceItem == null },
                    new InfoBox(InfoBoxType.Error, this.ItemName + " v" + this.TargetVersion + " does not exist.") { Visible = targetItem == null }
                )
            );
        }
        else
        {
            // Each dropdown lists every version in the order the raft returned them.
            var ddlSourceVersion = new Select(allVersions.Select(s => new Option(s)));
            var ddlTargetVersion = new Select(allVersions.Select(s => new Option(s)));
            // The title pairs each version label with its formatted UTC last-write time.
            var diffDisplay = new TitledContainer(
                $"Differences between #{this.SourceVersion} ({WUtil.FormatUtcDateTime(sourceItem.LastWriteTime.UtcDateTime)}) and #{this.TargetVersion} ({WUtil.FormatUtcDateTime(targetItem.LastWriteTime.UtcDateTime)})",
                new Controls.MonacoDiffEditor(sourceItem.ReadAllText(), targetItem.ReadAllText())
                {
                    DarkMode = this.IsDarkModeEnabled,
                }
            );
            this.HeadContent.Add(
                new SimpleFilter(diffDisplay)
                {
                    { nameof(SourceVersion), ddlSourceVersion },
                    { nameof(TargetVersion), ddlTargetVersion },
                }
            );

            this.MainContent.Add(
                this.CreateBannerControl(
                    this.Title!,
                    this.ViewSource ?? default,
                    new BannerSection("Source Version:", ddlSourceVersion),
                    new BannerSection("Target Version:", ddlTargetVersion)
                ),
                new ContentContainer(diffDisplay)
            );
        }
    }
}
