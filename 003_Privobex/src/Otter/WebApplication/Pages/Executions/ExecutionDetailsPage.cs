/*
 * Execution details page that hands an execution and a pre-built tree of its log scopes to a
 * client-side Knockout entry point. InitializeAsync runs the base initialization first, then may
 * redirect to the in-progress page. CreateChildControlsAsync throws 404 when no execution was
 * loaded, builds the log tree and passes URLs for cancel, download, plain-text view and a
 * per-scope entry fetch. The tree preloads the root scope's entries, every entry at Warning or
 * above, and the entries of each ancestor of a scope holding such entries. Scopes that were not
 * preloaded can be fetched later through GetLogEntriesAsync. The nested classes shape this data
 * for the client.
 */
using System.Threading.Tasks;
using System.Web;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Otter.WebApplication.Pages.Executions
{
    [CanonicalUrl("/executions/execution-details")]
    [SecuredTaskRequired(OtterSecuredTask.Executions_View)]
    internal sealed class ExecutionDetailsPage : ExecutionPageBase
    {
        [YNQueryStringArgument(IsOptional = true)]
        public bool? NoAutoRedirect { get; set; }

        public static string BuildUrl(int executionId, bool? noAutoRedirect = null)
            => HttpArgumentProvider.BuildUrl<ExecutionDetailsPage>(
                Arg("ExecutionId", executionId),
                Arg("NoAutoRedirect", noAutoRedirect)
            );

        protected async override Task InitializeAsync()
        {
            await base.InitializeAsync();
            // NoAutoRedirect is optional, and both null and false allow the redirect, so only an
            // explicit true keeps this page open for an execution whose run state code is "X".
            if (this.NoAutoRedirect != true)
            {
                var execution = this.ExecutionInfo;

                if (execution.ExecutionRunState_Code == "X")
                {
                    this.Context.Response.Redirect(ExecutionInProgressPage.BuildUrl(this.ExecutionId));
                }
            }
        }

        protected override async Task CreateChildControlsAsync()
        {
            this.Title = "Execution #" + this.ExecutionId;

            if (this.ExecutionInfo == null)
                throw new HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");

            var content = new KnockoutContainer(this)
            {
                EntryPoint = "BmOtterScriptExecutionDetailsPage.Init",
                InputArguments = new KnockoutContainerInput()
                {
                    execution = new ExecutionData(this.ExecutionInfo),
                    logs = await this.CreateLogTreeAsync(),
                    getLogEntriesUrl = Ajax.GetUrl(GetLogEntriesAsync),
                    cancelUrl = this.ExecutionInfo.CanceledOn_Date == null ?
                        Ajax.GetUrl(ExecutionInProgressPage.CancelExecution) + "?executionId=" + this.ExecutionId : string.Empty,
                    executionId = this.ExecutionId,
                    canViewDebugLogs = WebUserContext.CanPerformTask(OtterSecuredTask.Executions_ViewDebugLogs),
                    downloadUrl = ExecutionLogHandler.BuildUrl(this.ExecutionId, level: Privobex.Diagnostics.MessageLevel.Debug, download: true),
                    viewTextUrl = ExecutionLogHandler.BuildUrl(this.ExecutionId, level: Privobex.Diagnostics.MessageLevel.Debug, download: false),
                }
            };

            AhControls.Add(
                this.MainContent,
                new OtterBanner(this.ExecutionInfo, this.Title),
                new ContentContainer(content)
            );
        }

        [AjaxMethod]
        [Privobex.Security.ForceManualTaskValidation]
        private async static Task<object> GetLogEntriesAsync(int executionId, int scopeSequence)
        {
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Executions_View))
                throw new HttpException(403, "Access denied.");

            // An unknown execution ID is rejected before any entries are read.
            var execution = await DB.Executions_GetExecutionAsync(executionId);
            if (execution == null)
                throw new InvalidOperationException("Invalid execution ID.");

            // Same call shape the tree builder uses for one scope: a scope sequence and no level
            // argument.
            var entries = await DB.Executions_GetLogEntriesAsync(executionId, scopeSequence, null, YNIndicator.Yes);

            return entries.Select(e => new ScopedExecutionLogEntryData(e));
        }

        private async Task<LogTree> CreateLogTreeAsync()
        {
            ILookup<int, ScopedExecutionLogEntryData> warningLogsByScope;
            var forcedExpandedScopes = new HashSet<int>();

            IList<ScopedExecutionLogs> allScopes;
            List<ScopedExecutionLogEntries> logEntries;

            using (var db = new DB.Context())
            {
                allScopes = await db.Executions_GetExecutionLogScopesAsync(this.ExecutionId);

                // The root is the lowest-sequence scope without a parent. With no such scope, no
                // tree is built and the client receives null logs.
                var rootScope = allScopes.OrderBy(s => s.Scope_Sequence).FirstOrDefault(s => s.Parent_Scope_Sequence == null);
                if (rootScope == null)
                    return null;

                logEntries = (await db.Executions_GetLogEntriesAsync(this.ExecutionId, rootScope.Scope_Sequence, null, YNIndicator.Yes)).ToList();
                // Adds Warning-or-higher entries from all non-root scopes, skipping the root's,
                // which the previous line already loaded.
                logEntries.AddRange((await db.Executions_GetLogEntriesAsync(this.ExecutionId, null, (int)MessageLevel.Warning, YNIndicator.Yes)).Where(e => e.Scope_Sequence != rootScope.Scope_Sequence));

                foreach (var scope in allScopes)
                {
                    // A scope holding level 20 or higher entries forces every ancestor open and
                    // loads its entries, so the path to the problem is visible on load. The root and
                    // ancestors shared by several such scopes are fetched again; the repeats are
                    // dropped below.
                    if (scope.HighestLogEntry_Level >= (int)MessageLevel.Warning)
                    {
                        // Example: a warning in scope 5 whose parent is 3, whose parent is root 1.
                        // The loop loads entries of 3, then 1, and marks both as forced open.
                        // First throws if a parent sequence is missing from allScopes.
                        var currentId = scope.Parent_Scope_Sequence;
                        while (currentId != null)
                        {
                            var parent = allScopes.First(s => s.Scope_Sequence == currentId);
                            logEntries.AddRange(await db.Executions_GetLogEntriesAsync(this.ExecutionId, currentId, null, YNIndicator.Yes));
                            forcedExpandedScopes.Add(currentId.Value);
                            currentId = parent.Parent_Scope_Sequence;
                        }
                    }
                }

                // Each entry is kept once and grouped by scope so each scope's constructor gets only
                // its own entries.
                warningLogsByScope = logEntries.DistinctBy(e => e.LogEntry_Sequence).Select(e => new ScopedExecutionLogEntryData(e)).ToLookup(e => e.scopeSeq);
            }

            // Each scope is keyed by its parentSeq, and a root's null parent becomes 0. Scopes
            // with no loaded entries get an empty group from the lookup.
            var scopesByParent = allScopes.Select(s => new ScopedExecutionLogData(s, warningLogsByScope[s.Scope_Sequence], forcedExpandedScopes)).ToLookup(l => l.parentSeq);

            return new LogTree(scopesByParent);
        }

        protected override void AddSideBySideResources()
        {
            // The stylesheet and script are named after this page's source file, and the dark-mode
            // stylesheet is added after them only when dark mode is on.
            this.IncludeClientResource(new StylesheetResource("/pages/executions/executiondetailspage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/executions/executiondetailspage.cs.js"));
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(new StylesheetResource("/pages/executions/executiondetailspage.cs.darkmode.css"));
            }
        }

        /// <summary>
        /// One log scope as sent to the client, with its name decoded from UTF-8 bytes, formatted
        /// UTC start and end, highest level and expand state.
        /// </summary>
        public sealed class ScopedExecutionLogData
        {
            public ScopedExecutionLogData(ScopedExecutionLogs logScope, IEnumerable<ScopedExecutionLogEntryData> entries, ISet<int> forcedExpandScopes)
            {
                this.seq = logScope.Scope_Sequence;
                // Mapping a missing parent to 0 lets LogTree find top-level scopes under key 0.
                this.parentSeq = logScope.Parent_Scope_Sequence ?? 0;
                this.name = PrivobexLib.UTF8Encoding.GetString(logScope.Scope_Name);
                this.start = WUtil.FormatUtcDateTime(logScope.Start_Date);
                this.end = WUtil.FormatUtcDateTime(logScope.End_Date);
                this.maxLevel = logScope.HighestLogEntry_Level;
                this.imgCssClass = GetCssClass((MessageLevel?)logScope.HighestLogEntry_Level);
                // A scope with preloaded entries keeps initiallyCollapsed false and carries them.
                // A scope without entries leaves entries null and starts collapsed, unless it is a
                // forced ancestor.
                if (entries.Any())
                    this.entries = entries;
                else
                    this.initiallyCollapsed = !forcedExpandScopes.Contains(logScope.Scope_Sequence);

                // The root is always shown expanded, whether or not any entries were loaded for
                // it.
                if (logScope.Parent_Scope_Sequence == null)
                    this.initiallyCollapsed = false;
            }

            public int seq { get; }
            public int parentSeq { get; }
            public string name { get; }
            public string start { get; }
            public string end { get; }
            public int? maxLevel { get; }
            public string imgCssClass { get; }
            public bool initiallyCollapsed { get; }
            public IEnumerable<ScopedExecutionLogEntryData> entries { get; }

            /// <summary>
            /// Only Error and Warning get an icon class ("error", "warn"); every other level,
            /// including a null level, yields null.
            /// </summary>
            private string GetCssClass(Privobex.Diagnostics.MessageLevel? m) => m switch
            {
                MessageLevel.Error => "error",
                MessageLevel.Warning => "warn",
                _ => null,
            };
        }

        /// <summary>
        /// One log entry as sent to the client, tagged with its scope sequence so entries can be
        /// grouped per scope.
        /// </summary>
        public sealed class ScopedExecutionLogEntryData
        {
            public ScopedExecutionLogEntryData(ScopedExecutionLogEntries entry)
            {
                this.scopeSeq = entry.Scope_Sequence;
                this.seq = entry.LogEntry_Sequence;
                this.level = entry.LogEntry_Level;
                // Text is decoded from UTF-8 and then HTML-encoded, so the client receives it
                // already escaped.
                this.text = HttpUtility.HtmlEncode(PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text));
                this.date = WUtil.FormatUtcDateTime(entry.LogEntry_Date, DateTimeFormat.Long);
                this.cssClass = GetCssClass((MessageLevel)entry.LogEntry_Level);
            }

            public int scopeSeq { get; }
            public int seq { get; }
            public int level { get; }
            public string text { get; }
            public string date { get; }
            public string cssClass { get; }
            /// <summary>
            /// Information maps to "info" and any other level to its lowercased enum name, so
            /// Warning gives "warning" here but "warn" for a scope icon.
            /// </summary>
            private static string GetCssClass(MessageLevel m) => m == MessageLevel.Information ? "info" : m.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Nests the flat parent-keyed lookup into a tree whose root node has null data and holds
        /// the top-level scopes as children.
        /// </summary>
        public sealed class LogTree
        {
            private readonly ILookup<int, ScopedExecutionLogData> scopesByParent;
            public LogTree(ILookup<int, ScopedExecutionLogData> scopesByParent)
            {
                this.scopesByParent = scopesByParent;
                // The tree is built in the constructor, so scopesByParent must be set first.
                this.root = this.BuildTreeNodeRecursive();
            }
            public LogTreeNode root { get; }

            private LogTreeNode BuildTreeNodeRecursive(ScopedExecutionLogData scope = null)
            {
                // Called without a scope, it uses key 0 for the top level. Otherwise it uses the
                // scope's seq, and its children come from a deferred Select, so subtrees are built
                // whenever children is enumerated.
                return new LogTreeNode(scope, this.scopesByParent[scope?.seq ?? 0].Select(this.BuildTreeNodeRecursive));
            }
        }

        public sealed class LogTreeNode
        {
            public LogTreeNode(ScopedExecutionLogData data, IEnumerable<LogTreeNode> children)
            {
                this.data = data;
                this.children = children;
            }

            public ScopedExecutionLogData data { get; }
            public IEnumerable<LogTreeNode> children { get; }
        }

        /// <summary>
        /// Carries the values handed to the client entry point. logs holds a LogTree, or null when
        /// no root scope exists.
        /// </summary>
        public sealed class KnockoutContainerInput
        {
            public ExecutionData execution { get; set; }
            public object logs { get; set; }
            public string getLogEntriesUrl { get; set; }
            public string cancelUrl { get; set; }
            public int executionId { get; set; }
            public bool canViewDebugLogs { get; set; }
            public string downloadUrl { get; set; }
            public string viewTextUrl { get; set; }
        }
    }
}
