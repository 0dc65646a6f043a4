/*
 * Renders an administration page listing one raft's items, with tabs for switching raft and, for
 * pipeline rafts, environment. CreateChildControlsAsync reads raft records from the database and
 * picks a raft. It opens that raft, resolves the environment, and loads and sorts the items. It
 * then builds the page from the abstract CreateBanner, CreateUnderlinedTabs and CreateBodyContent
 * hooks. RaftInfo is assigned before CreateBodyContent runs, so derived pages can read it there.
 * GetTableRows groups items by folder into heading and collapsible rows for the expander script,
 * and DeleteItemAsync opens the raft on its own to delete and commit one item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.IO;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Resources;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.Web;

namespace Privobex.Otter.WebApplication.Pages.Administration.Rafts
{
    /// <summary>
    /// TPage is the concrete page type, so BuildUrl and the tab links point back at that same page.
    /// </summary>
    internal abstract class RaftContentsPageBase<TPage> : OtterSimplePageBase where TPage : RaftContentsPageBase<TPage>, new()
    {
        [QueryStringArgument(IsOptional = true)]
        public int? RaftId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool? DisableOptimization { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string RaftEnvironment { get; set; }


        public static string BuildUrl(int? raftId = null, bool? disableOptimization = null, string raftEnvironment = null)
        {
            return HttpArgumentProvider.BuildUrl<TPage>(
                Arg("RaftId", raftId),
                Arg("DisableOptimization", disableOptimization),
                Arg("RaftEnvironment", raftEnvironment)
                );
        }

        /// <summary>
        /// Null lists items of every type; a derived page overrides this to show only one type.
        /// </summary>
        protected virtual RaftItemType? ItemType => null;
        protected RaftInformation RaftInfo { get; private set; }

        protected sealed override async Task CreateChildControlsAsync()
        {
            using (var context = new Data.DB.Context(isReadOnly: true))
            {
                // Names are compared case-insensitively, so two raft names differing only in case
                // make ToDictionary throw.
                var raftLookups = (await context.Rafts_GetRaftsAsync())
                    .ToDictionary(r => r.Raft_Name, StringComparer.OrdinalIgnoreCase);
                // Rafts marked RestrictToPipelineRafts get no tab and are never picked as the
                // default.
                var rafts = raftLookups.Values.Where(r => !r.RestrictToPipelineRafts_Indicator).ToList();
                if (rafts.Count == 0)
                {
                    this.MainContent.Add(
                        this.CreateBanner(),
                        new ContentContainer(
                            InfoBox.Error(
                                new B("No rafts are configured."),
                                new P("Please go to the ", new A(Pages.Rafts.ListRaftsPage.BuildUrl(), "Manage Rafts"), " page to configure a raft.")
                             )
                           )
                    );
                    return;
                }

                // With no RaftId, rafts A (id 3) and B (id 7, default) give 7; with no default,
                // the first listed raft is used. A RaftId from the query string is taken as given.
                var raftId = this.RaftId ?? rafts.FirstOrDefault(r => r.IsDefaultRaft())?.Raft_Id ?? rafts.First().Raft_Id;

                var environmentName = this.RaftEnvironment;
                var environments = new List<string>();
                // The DisableOptimization option is added only when the query flag is exactly
                // true; null or false opens with Default.
                using (var raft = Factory.CreateRaft(raftId, OpenRaftOptions.WillUpdateContent | OpenRaftOptions.IncludePlans | (this.DisableOptimization == true ? OpenRaftOptions.DisableOptimization : OpenRaftOptions.Default)))
                {
                    if (raft is PipelineRaftRepository pipeRaft)
                    {
                        var errors = new List<string>();
                        var envRaftMap = pipeRaft.GetEnvironmentRaftMap(errors);
                        // A null map means the pipeline configuration is invalid, and the
                        // collected errors become the exception text.
                        if (envRaftMap == null)
                            throw new InvalidOperationException("Invalid raft configuration: " + string.Join(Environment.NewLine, errors));

                        environments.AddRange(envRaftMap.Keys);

                        if (string.IsNullOrWhiteSpace(environmentName))
                        {
                            // With no environment in the query, the first mapped environment is
                            // used; an empty map makes this index throw.
                            environmentName = environments[0];
                            // Storing the choice back keeps RaftEnvironment consistent with the
                            // environment actually applied.
                            this.RaftEnvironment = environmentName;
                        }

                        pipeRaft.SetEnvironment(environmentName);
                    }

                    // For a non-pipeline raft, environmentName is whatever the query held,
                    // possibly null.
                    this.RaftInfo = new RaftInformation(raft, environmentName);

                    var items = this.ItemType == null
                      ? (await raft.GetRaftItemsAsync()).OrderBy(i => i.ItemName).ToList()
                      : (await raft.GetRaftItemsAsync(this.ItemType.Value)).OrderBy(i => i.ItemName).ToList();

                    this.MainContent.Add(
                        this.CreateBanner(),
                        new ContentContainer(
                            this.CreateUnderlinedTabs(),
                            new HollowTabs(rafts.Select(r => new Tab(r.Raft_Name, BuildUrl(r.Raft_Id), raftId == r.Raft_Id))) { Visible = rafts.Count > 1 },
                            new UnderlinedTabs(environments.Select(e => new Tab(e, BuildUrl(raftId, raftEnvironment: e), e == environmentName))) { Visible = environments.Count > 0 },
                            this.CreateBodyContent(raftId, items)
                            )
                    );
                }
            }
        }
        protected abstract Banner CreateBanner();
        protected abstract ISimpleControl CreateUnderlinedTabs();
        protected abstract IEnumerable<Element> CreateBodyContent(int raftId, IList<RaftItem> items);

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            this.IncludeClientResource(ClientResources.RaftRowExpander);
        }
        protected object FormatRaftItemDate(DateTime date)
        {
            return WUtil.FormatUtcDateTime(date, DateTimeFormat.GridHorizontal);
        }
        /// <summary>
        /// Opens a new raft instance without IncludePlans. The environment is applied only for a
        /// pipeline raft with a non-empty name.
        /// </summary>
        protected static async Task DeleteItemAsync(int raftId, RaftItemType itemType, string planName, string environmentName)
        {
            using (var raft = Factory.CreateRaft(raftId, OpenRaftOptions.WillUpdateContent))
            {
                if (raft is PipelineRaftRepository pipeRaft && !string.IsNullOrEmpty(environmentName))
                {
                    pipeRaft.SetEnvironment(environmentName);
                }

                await raft.DeleteRaftItemAsync(itemType, planName);
                // The deletion takes effect only through this commit, which is passed the current
                // web user.
                await raft.CommitAsync(WebUserContext.UserInfo);
            }
        }

        /// <summary>
        /// Snapshot of the opened raft's state for derived pages, since the raft itself is disposed
        /// once CreateChildControlsAsync ends.
        /// </summary>
        protected sealed class RaftInformation
        {
            public RaftInformation(RaftRepository raft, string environmentName)
            {
                this.ReadOnly = raft.IsReadOnly;
                this.IsPipelineRaft = raft is PipelineRaftRepository;
                this.EnvironmentName = environmentName;
            }

            public bool ReadOnly { get; }
            public bool IsPipelineRaft { get; }
            public string EnvironmentName { get; }
        }

        /// <summary>
        /// A row takes one of three shapes: a folder heading, an item, or a spacer with no item.
        /// </summary>
        protected sealed class RaftItemRow
        {
            public RaftItemRow(int? index)
            {
                this.Spacer = true;
                this.Index = index;
            }
            public RaftItemRow(RaftItem item, int? index)
            {
                this.Item = item;
                this.Index = index;
            }
            public RaftItemRow(string heading, int index)
            {
                this.Heading = heading;
                this.Index = index;
            }
            public RaftItem Item { get; }
            public string Heading { get; }
            public int? Index { get; }
            public bool Spacer { get; }
        }
        /// <summary>
        /// Items in folder "a" (x, y, z) and root item r yield: heading "a" index 1, x, y, z with
        /// index 1, a spacer with index 1, then r with null index.
        /// </summary>
        private static IEnumerable<RaftItemRow> GetItemRow(IEnumerable<RaftItem> items)
        {
            int index = 1;
            // An item with no directory (null from GetDirectoryName) goes into the root group,
            // keyed by the empty string.
            var groups = items.GroupBy(i => PathEx.GetDirectoryName(i.ItemName) ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            // False sorts before true, so folder groups come first in key order and root items
            // come last.
            foreach (var group in groups.OrderBy(i => i.Key == string.Empty).ThenBy(i => i.Key))
            {
                if (group.Key == string.Empty)
                {
                    foreach (var item in group.OrderBy(i => i.ItemName))
                        yield return new RaftItemRow(item, null);

                    continue;
                }

                yield return new RaftItemRow(group.Key, index);

                int rowCount = 0;
                foreach (var item in group.OrderBy(i => i.ItemName))
                {
                    rowCount++;
                    yield return new RaftItemRow(item, index);
                }
                // An odd-sized group gets one spacer row so every folder group has an even row
                // count.
                if (rowCount % 2 == 1)
                    yield return new RaftItemRow(index);

                index++;
            }
        }
        protected static IEnumerable<StyledTableRow> GetTableRows(IEnumerable<RaftItem> items, int columns, Func<RaftItem, string, StyledTableRow> getItemRow)
        {
            foreach (var item in GetItemRow(items))
            {
                if (!string.IsNullOrEmpty(item.Heading))
                {
                    var a = new A("#", item.Heading);
                    a.Classes.Add("raft-folder-expander");
                    // The index links the heading to its rows' "folder-group-N" class for the
                    // client-side expander.
                    a.Attributes["data-folder-group"] = item.Index.ToString();

                    yield return new StyledTableRow(
                        new StyledTableCell(a) { ColumnSpan = columns }
                        );
                }
                else if (item.Index != null)
                {
                    // Folder members show only their file name; a spacer becomes one empty cell
                    // spanning all columns.
                    var row = item.Item != null
                        ? getItemRow(item.Item, PathEx.GetFileName(item.Item.ItemName))
                        : new StyledTableRow(new StyledTableCell { ColumnSpan = columns });

                    row.Classes.Add("collapsible-item");
                    row.Classes.Add("folder-group-" + item.Index);
                    // Folder rows start hidden until their heading is expanded.
                    row.Style = "display: none;";

                    if (item.Spacer)
                        row.Classes.Add("spacer");

                    yield return row;
                }
                else
                {
                    // Root items show their full ItemName, which has no folder part.
                    yield return getItemRow(item.Item, item.Item.ItemName);
                }
            }
        }
    }
}
