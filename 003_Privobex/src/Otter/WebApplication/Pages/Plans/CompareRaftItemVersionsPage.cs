/*
 * Renders a page where a user picks two raft items of one item type and a version of each, then
 * shows a text diff of the two chosen versions. All page state lives in the query string. Each
 * dropdown change posts back, and the page then redirects to a URL rebuilt by BuildUrl with the
 * new value, so every view is rendered fresh from the query string. The item list and both version
 * lists are loaded lazily, and each load opens its own repository through OpenRaft. The permission
 * check in CreateChildControlsAsync runs before any of them is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Comparison;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Div = Privobex.Web.Controls.SimpleHtml.Div;

namespace Privobex.Otter.WebApplication.Pages.Plans
{
    [PageTitle("Compare Raft Item versions")]
    [CanonicalUrl("/raft/items/compare")]
    internal sealed class CompareRaftItemVersionsPage : OtterSimplePageBase
    {
        /// <summary>
        /// Each list is loaded at most once per page instance and shared by
        /// CreateChildControlsAsync and GetDifferencesAsync.
        /// </summary>
        private readonly LazyAsync<IList<RaftItem>> getRaftItems;
        private readonly LazyAsync<IEnumerable<RaftItemVersion>> getSourceRaftItemVersions;
        private readonly LazyAsync<IEnumerable<RaftItemVersion>> getTargetRaftItemVersions;

        public CompareRaftItemVersionsPage()
        {
            // The synchronous factory throws, so these values may only be read through ValueAsync.
            this.getRaftItems = new LazyAsync<IList<RaftItem>>(() => throw new NotSupportedException("MUST be asynchronous"), this.GetRaftItemsAsync);
            this.getSourceRaftItemVersions = new LazyAsync<IEnumerable<RaftItemVersion>>(() => throw new NotSupportedException("MUST be asynchronous"), () => this.GetRaftItemVersionsAsync(this.SourceItemName));
            // When the target name is empty or equals the source name, the target list reuses the
            // source task instead of querying the repository a second time. An empty target name
            // therefore still shows the source item's versions.
            this.getTargetRaftItemVersions = new LazyAsync<IEnumerable<RaftItemVersion>>(() => throw new NotSupportedException("MUST be asynchronous"), () => SourceItemName == TargetItemName || string.IsNullOrEmpty(TargetItemName) ? this.getSourceRaftItemVersions.ValueAsync : GetRaftItemVersionsAsync(this.TargetItemName));
        }

        [QueryStringArgument]
        public RaftItemType ItemType { get; set; }
        /// <summary>
        /// A null RaftId makes OpenRaft use the default raft.
        /// </summary>
        [QueryStringArgument(IsOptional =true)]
        public int? RaftId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string SourceItemName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string TargetItemName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string SourceVersion { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string TargetVersion { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Environment { get; set; }

        /// <summary>
        /// Builds the URL that compares an earlier version of an item (source) against that same
        /// item's current version (target).
        /// </summary>
        public static string BuildUrl(int? raftId, RaftItem currentItem, RaftItemVersion previousVersion, string environment = null)
        {
            return BuildUrl(raftId, currentItem.ItemType, currentItem.ItemName, previousVersion.Version, currentItem.ItemName, currentItem.ItemVersion, environment);
        }
        /// <summary>
        /// The argument names must match the query string property names so that the page binds
        /// them back on the next request.
        /// </summary>
        public static string BuildUrl(int? raftId, RaftItemType itemType, string sourceItemName = null, string sourceVersion = null, string targetItemName = null, string targetVersion = null, string environment = null)
        {
            return HttpArgumentProvider.BuildUrl<CompareRaftItemVersionsPage>(
                Arg("RaftId", raftId),
                Arg("ItemType", itemType),
                Arg("SourceItemName", sourceItemName),
                Arg("SourceVersion", sourceVersion),
                Arg("TargetItemName", targetItemName),
                Arg("TargetVersion", targetVersion),
                Arg("Environment", environment)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            // Runs before any lazy load, so a user without permission triggers no repository
            // access.
            if (!this.CanViewRaftItem())
            {
                this.MainContent.Add(InfoBox.Info(new P("You do not have permission to view these items.")));
                return;
            }

            var raftItems = await this.getRaftItems.ValueAsync;
            var sourceVersions = await this.getSourceRaftItemVersions.ValueAsync;
            var targetVersions = await this.getTargetRaftItemVersions.ValueAsync;
            // Choosing a new source item passes null for the source version, because the old
            // version string may not exist for the new item. The target selections are kept.
            var lstSourceItem = new QueryStringSelectList(
                raftItems.Select(i => new SelectListItem(i.ItemName, i.ItemName, i.ItemName == this.SourceItemName)),
                this.SourceItemName,
                id => BuildUrl(this.RaftId, this.ItemType, id, null, this.TargetItemName, this.TargetVersion)
            );
            // The placeholder has an empty value. When no source name is in the query string, no
            // real item matches the null selection, so the placeholder shows first.
            lstSourceItem.Items.Insert(0, new SelectListItem("Select...", ""));

            var lstTargetItem = new QueryStringSelectList(
                raftItems.Select(i => new SelectListItem(i.ItemName, i.ItemName, i.ItemName == this.SourceItemName)),
                this.TargetItemName,
                id => BuildUrl(this.RaftId, this.ItemType, this.SourceItemName, this.SourceVersion, id, null)
            );
            lstTargetItem.Items.Insert(0, new SelectListItem("Select...", ""));

            var lstSourceVersions = new QueryStringSelectList(
                sourceVersions.Select((v, index) => new SelectListItem((index == 0 ? "Current Version " : "") + v.Version + " (" + WUtil.FormatUtcDateTime(v.Timestamp, DateTimeFormat.LongSuperUserFriendly) + ")", v.Version, v.Version == this.SourceVersion)),
                this.SourceVersion,
                id => BuildUrl(this.RaftId, this.ItemType, this.SourceItemName, id, this.TargetItemName, this.TargetVersion)
            );

            var lstTargetVersions = new QueryStringSelectList(
                targetVersions.Select((v, index) => new SelectListItem((index == 0 ? "Current Version " : "") + v.Version + " (" + WUtil.FormatUtcDateTime(v.Timestamp, DateTimeFormat.LongSuperUserFriendly) + ")", v.Version, v.Version == this.SourceVersion)),
                this.TargetVersion,
                id => BuildUrl(this.RaftId, this.ItemType, this.SourceItemName, this.SourceVersion, this.TargetItemName, id)
            );

            // Here the match ignores case, unlike the exact lookups in GetDifferencesAsync. When
            // no source is chosen, current is null and the heading becomes " Version Comparison".
            var current = raftItems.FirstOrDefault(r => string.Equals(r.ItemName, this.SourceItemName, StringComparison.OrdinalIgnoreCase));
            var content = new BreadcrumbBanner(this.RaftId, current)
            {
                { current?.ItemName + " Versions", RaftItemVersionsPage.BuildUrl(this.RaftId, this.ItemType, this.SourceItemName, this.Environment) }
            };
            content.Heading.InnerText = current?.ItemName + " Version Comparison";

            this.MainContent.Add(
                content,
                new ContentContainer(
                    new TwoColumnContainer(
                        new Div(new TitledContainer("Source Item Version", new StyledTable(
                            new StyledTableRow("Name:", lstSourceItem),
                            new StyledTableRow("Version:", lstSourceVersions)))
                        ),
                        new Div(new TitledContainer("Target Item Version", new StyledTable(
                            new StyledTableRow("Name:", lstTargetItem),
                            new StyledTableRow("Version:", lstTargetVersions))))
                    ),
                    new TitledContainer("Differences",
                        new Div(await GetDifferencesAsync(raftItems)))
                    )
                );
        }

        private async Task<ISimpleControl> GetDifferencesAsync(IList<RaftItem> raftItems)
        {
            var txtDiffs = new Pre { Class = "diffs" };

            // This prompt is returned whenever either item name fails an exact, case-sensitive
            // match against the loaded list.
            var line = InfoBox.Info(new P("Select 2 versions to compare plan contents."));

            var sourcePlan = raftItems.FirstOrDefault(i => i.ItemName == this.SourceItemName);
            if (sourcePlan == null)
                return line;

            var targetPlan = raftItems.FirstOrDefault(i => i.ItemName == this.TargetItemName);
            if (targetPlan == null)
                return line;

            string sourceContents, targetContents;
            // One repository serves both reads and is disposed before the diff is computed.
            using (var raft = this.OpenRaft())
            {
                sourceContents = await GetPlanVersionTextAsync(raft, sourcePlan, this.SourceVersion);
                targetContents = await GetPlanVersionTextAsync(raft, targetPlan, this.TargetVersion);
            }

            // Each segment becomes a span inside a pre element, so whitespace survives. Deleted
            // and inserted segments get CSS classes for styling, and unchanged text is left
            // unstyled.
            var diffs = TextDifference.FindDifferences(sourceContents, targetContents);
            foreach (var diff in diffs)
            {
                if (diff.DifferenceType == TextDifferenceType.Deleted)
                {
                    txtDiffs.Controls.Add(new Span(diff.Text) { Class = "delete" });
                }
                else if (diff.DifferenceType == TextDifferenceType.Inserted)
                {
                    txtDiffs.Controls.Add(new Span(diff.Text) { Class = "insert" });
                }
                else
                {
                    txtDiffs.Controls.Add(new Span(diff.Text));
                }
            }

            return txtDiffs;
        }

        private static async Task<string> GetPlanVersionTextAsync(RaftRepository raft, RaftItem item, string version)
        {
            // A null stream is turned into FileNotFoundException. Nothing here catches it, so it
            // escapes CreateChildControlsAsync.
            using (var stream = await raft.OpenRaftItemAsync(item.ItemType, item.ItemName, System.IO.FileMode.Open, System.IO.FileAccess.Read, version))
            {
                if (stream == null)
                    throw new System.IO.FileNotFoundException("Raft item not found", item.ItemName);

                using (var reader = new System.IO.StreamReader(stream, PrivobexLib.UTF8Encoding))
                    return await reader.ReadToEndAsync();
            }
        }

        private OtterSecuredTask ViewTask => GetViewTask(this.ItemType);
        /// <summary>
        /// Maps an item type to its view permission. Settings and Servers share the configuration
        /// plan task. Any unlisted type throws NotSupportedException, so CanViewRaftItem throws
        /// rather than returning false for such types.
        /// </summary>
        internal static OtterSecuredTask GetViewTask(RaftItemType itemType)
        {
            switch (itemType)
            {
                case RaftItemType.Settings:
                case RaftItemType.Servers:
                    return OtterSecuredTask.ConfigurationPlans_View;
                case RaftItemType.Variables:
                    return OtterSecuredTask.Variables_View;
                case RaftItemType.Plan:
                case RaftItemType.Pipeline:
                case RaftItemType.Template:
                case RaftItemType.EnvironmentTemplate:
                    return OtterSecuredTask.OrchestrationPlans_View;
                default:
                    throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Mirrors GetViewTask with the manage tasks, and throws for the same unlisted types.
        /// </summary>
        internal static OtterSecuredTask GetManageTask(RaftItemType itemType)
        {
            switch (itemType)
            {
                case RaftItemType.Settings:
                case RaftItemType.Servers:
                    return OtterSecuredTask.ConfigurationPlans_Manage;
                case RaftItemType.Variables:
                    return OtterSecuredTask.Variables_Manage;
                case RaftItemType.Plan:
                case RaftItemType.Pipeline:
                case RaftItemType.Template:
                case RaftItemType.EnvironmentTemplate:
                    return OtterSecuredTask.OrchestrationPlans_Manage;
                default:
                    throw new NotSupportedException();
            }
        }
        private bool CanViewRaftItem() => Security.WebUserContext.CanPerformTask(this.ViewTask);

        /// <summary>
        /// Every call creates a new repository that the caller must dispose. Pipeline repositories
        /// also get the page's Environment, which may be null.
        /// </summary>
        private RaftRepository OpenRaft(OpenRaftOptions options = OpenRaftOptions.BypassSecurity)
        {
            var raft = this.RaftId == null ? this.Factory.CreateDefaultRaft(options) : this.Factory.CreateRaft(this.RaftId.Value, options);
            (raft as PipelineRaftRepository)?.SetEnvironment(this.Environment);
            return raft;
        }

        private async Task<IList<RaftItem>> GetRaftItemsAsync()
        {
            // ToList materializes the results before the using block disposes the repository.
            using (var raft = this.OpenRaft())
                return (await raft.GetRaftItemsAsync(this.ItemType)).ToList();
        }
        private async Task<IEnumerable<RaftItemVersion>> GetRaftItemVersionsAsync(string itemName)
        {
            using (var raft = this.OpenRaft())
                return (await raft.GetRaftItemVersionsAsync(this.ItemType, itemName)).ToList();
        }

        /// <summary>
        /// A select list that redirects to a rebuilt query string URL when its value differs from
        /// the value the page was loaded with.
        /// </summary>
        private sealed class QueryStringSelectList : SelectList, ISimplePostControl
        {
            /// <summary>
            /// Holds the value taken from the query string, so a post can tell whether the user
            /// changed the selection.
            /// </summary>
            private string queryStringId;
            private Func<string, string> getRedirectUrl;

            public QueryStringSelectList(IEnumerable<SelectListItem> items, string selectedId, Func<string, string> getRedirectUrl)
                : base(items)
            {
                this.queryStringId = selectedId;
                this.AutoPostBack = true;
                this.SelectedValue = selectedId;
                this.getRedirectUrl = getRedirectUrl;
            }

            /// <summary>
            /// All four lists take part in the same post. Once one of them has started a redirect,
            /// the others stop here instead of issuing a second one.
            /// </summary>
            void ISimplePostControl.ProcessValidPost()
            {
                if (HttpContextThatWorksOnLinux.Current.Response.IsRequestBeingRedirected)
                    return;

                // An unchanged selection causes no redirect, and the post just re-renders the same
                // page.
                if (this.SelectedValue != this.queryStringId)
                {
                    var redirectUrl = this.getRedirectUrl.Invoke(this.SelectedValue);
                    HttpContextThatWorksOnLinux.Current.Response.RedirectAndCompleteRequest(redirectUrl);
                    return;
                }
            }

            protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
            {
                // GroupBy keeps the order in which groups first appear. Items with a blank group
                // key are written without an optgroup wrapper.
                foreach (var group in this.Items.GroupBy(i => i.OptionGroup))
                {
                    if (!string.IsNullOrWhiteSpace(group.Key))
                    {
                        writer.WriteStartTag("optgroup");
                        writer.WriteAttribute("label", group.Key);
                    }

                    foreach (var item in group)
                        RenderItem(item, writer, this.SelectedValue);

                    if (!string.IsNullOrWhiteSpace(group.Key))
                        writer.WriteEndTag();
                }

                // The inline script converts the select element, found by ClientID, into a select2
                // widget.
                writer.Write("<script type=\"text/javascript\">");
                writer.Write($"$('#{this.ClientID}').select2()");

                if (this.AutoPostBack)
                {
                    var action = "AhValidation.Submit(this,null);";
                    // With the second argument true, JavaScriptStringEncode wraps the call in
                    // quotes. The result is the literal "AhValidation.Submit(this,null);", which
                    // the change handler passes to eval.
                    action = System.Web.HttpUtility.JavaScriptStringEncode(action, true);

                    writer.Write($".on('change', function(){{eval({action})}})");
                }

                writer.Write(";");
                writer.Write("</script>");
            }

            private static void RenderItem(SelectListItem item, SlimHtmlTextWriter writer, string selectedValue)
            {
                writer.WriteStartTag("option");
                writer.WriteAttribute("value", item.Value);

                // A non-null selectedValue decides alone. For example, "" selects the placeholder.
                // An item's own Selected flag counts only when selectedValue is null.
                if (selectedValue == item.Value || (selectedValue == null && item.Selected))
                    writer.WriteAttribute("selected", "selected");

                // Extra attributes are written after value, and after selected when it applies.
                foreach (var key in item.Attributes.AllKeys)
                    writer.WriteAttribute(key, item.Attributes[key]);

                // The option text is written encoded, so item names containing markup are shown as
                // text.
                writer.WriteEncodedText(item.Text);
                writer.WriteEndTag();
            }
        }
    }
}
