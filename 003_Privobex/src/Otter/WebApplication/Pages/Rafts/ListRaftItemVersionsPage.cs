/*
 * Page listing the stored versions of a single raft item. It creates the item's raft, and if that
 * repository does not support versioning it shows only a warning. Otherwise it reads the item's
 * versions, optionally limited by Count, and renders one row per version. Each row links to that
 * version and, except for the first row, to a comparison with the first listed version. A count
 * selector, placed in the banner, drives a filter bound to the Count argument. Access is checked
 * per item type through IPrivilegesValidator before the page is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[PageTitle("View Raft Item Versions")]
[CanonicalUrl("/rafts/item/versions")]
internal sealed class ListRaftItemVersionsPage : RaftItemPage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public ListRaftItemVersionsViewSource? ViewSource { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? Count { get; set; }

    /// <summary>
    /// The view source defaults to Scripting and is passed to the banner so it can reflect where
    /// the user came from.
    /// </summary>
    public static string BuildUrl(RaftItemId raftItemId, ListRaftItemVersionsViewSource? viewSource = ListRaftItemVersionsViewSource.Scripting) => HttpArgumentProvider.BuildUrl<ListRaftItemVersionsPage>(
        Arg(nameof(RaftItemId), raftItemId),
        Arg(nameof(ViewSource), viewSource)
    );

    protected override async Task CreateChildControlsAsync()
    {
        // The using declaration disposes the raft when the method ends, on both branches.
        using var raft = await this.CreateRaftAsync();

        if (!raft.SupportsVersioning)
        {
            AhControls.Add(
                this.MainContent,
                CreateBannerControl(this.ItemName + " Versions", this.ViewSource.GetValueOrDefault()),
                new ContentContainer(InfoBox.Warning("This raft repository does not support raft item version history."))
            );
        }
        else
        {
            // The limit is applied to the sequence before ToListAsync, so at most Count versions
            // are enumerated.
            var output = raft.GetRaftItemVersionsAsync(this.RaftItemId.ItemType, this.RaftItemId.ItemName);

            if (this.Count != null)
                output = output.Take(this.Count.Value);

            var itemsList = await output.ToListAsync();

            var theTable = new StyledTable(new StyledTableHeaderRow("Version", "Size", "Last Modified", " "));
            // An index loop is used because each row is compared with itemsList[0], the version
            // treated as current; for i = 0 the compare link is hidden.
            for (int i = 0; i < itemsList.Count; i++)
            {
                var item = itemsList[i];
                // Size rounds up to whole kilobytes: 1500 bytes gives 1.46, shown as "2k", and a
                // missing size shows "0k".
                theTable.Rows.Add(new StyledTableRow(
                    new PopupHyperlink(
                        ViewRaftItemPage.BuildUrl(this.RaftItemId, item.ItemVersion),
                        "#" + item.ItemVersion
                    ),
                    Math.Ceiling(item.ItemSize.GetValueOrDefault() / 1024d) + "k",
                    WUtil.FormatFriendlyUserActionTime(item.ModifiedByUser, item.LastWriteTime.UtcDateTime),
                    new A(CompareRaftItemVersionsPage.BuildUrl(this.RaftItemId, item.ItemVersion, itemsList[0].ItemVersion), "compare with current")
                    {
                        Visible = i > 0
                    }
                ));
            }

            // The "all" option carries an empty value instead of a number.
            var countSelector = new Select(new[] { 25, 50, 100 }.Select(n => new Option(n.ToString())), new Option("all", string.Empty));

            // The same selector instance feeds both the filter and the banner section.
            this.HeadContent.Add(new SimpleFilter(theTable) { { nameof(this.Count), countSelector } });
            AhControls.Add(
                this.MainContent,
                CreateBannerControl(this.ItemName + " Versions", this.ViewSource.GetValueOrDefault(), new Privobex.Web.Controls.Layout.BannerSection("Count:", countSelector)),
                new ContentContainer(new BorderBox(theTable))
            );
        }
    }

    /// <summary>
    /// Upstream packages, scripts, resources, roles and configurations need Assets_Manage. Plans
    /// need OrchestrationPlans_Manage, and every other item type needs Admin_ConfigureOtter.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        var manageTypes = new List<RaftItemType>
        {
            RaftItemType.UpstreamPackage,
            RaftItemType.Script,
            RaftItemType.iOtterResource,
            RaftItemType.Role,
            RaftItemType.Configuration
        };

        if (manageTypes.Contains(this.RaftItemId.ItemType))
        {
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage))
                throw new SecuredTaskDeniedException(OtterSecuredTask.OrchestrationPlans_View, WebUserContext.UserInfo.Name);
        }
        else if (RaftItemType.Plan == this.RaftItemId.ItemType)
        {
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.OrchestrationPlans_Manage))
                throw new SecuredTaskDeniedException(OtterSecuredTask.OrchestrationPlans_Manage, WebUserContext.UserInfo.Name);
        }
        else
        {
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Admin_ConfigureOtter))
                throw new SecuredTaskDeniedException(OtterSecuredTask.Admin_ConfigureOtter, WebUserContext.UserInfo.Name);
        }
    }
}
