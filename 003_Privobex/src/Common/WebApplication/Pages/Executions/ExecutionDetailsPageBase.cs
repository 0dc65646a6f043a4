/*
 * Base for execution detail pages. It redirects to the in-progress page while an execution is
 * still running, and defines the data shapes handed to the page's Knockout container. Log scopes
 * and entries are turned into display objects with formatted dates and CSS classes. LogTree then
 * groups scopes by parent sequence and nests them into a tree whose root has null data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Otter.Data.Tables;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Common.WebApplication.Pages.Executions
{
    internal abstract class ExecutionDetailsPageBase : ExecutionPageBase
    {
        [YNQueryStringArgument(IsOptional = true)]
        public bool? NoAutoRedirect { get; set; }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // ExecutionInfo is lazy, so this first read runs GetExecutionInfo. Both null and false
            // for NoAutoRedirect allow the redirect, and a null ExecutionInfo skips it.
            if (this.NoAutoRedirect != true && this.ExecutionInfo?.RunStateCode == Otter.Data.Domains.ExecutionRunState.Executing)
                this.Context.Response.RedirectAndCompleteRequest(ExecutionInProgressPage.BuildUrl(this.ExecutionId));
        }

        public abstract KnockoutContainerInput GetKnockoutContainerInput();
        public abstract void AddBreadcrumb();

        /// <summary>
        /// Property bag that each subclass fills in GetKnockoutContainerInput. Its lowercase names
        /// match the other data classes here.
        /// </summary>
        public class KnockoutContainerInput
        {
            public ExecutionData execution { get; set; }
            public BuildExecutionData buildExecution { get; set; }
            public UnitTestData unitTest { get; set; }
            public LogTree logs { get; set; }
            public string getLogEntriesUrl { get; set; }
            public string testResultsUrl { get; set; }
            public string cancelUrl { get; set; }
            public int executionId { get; set; }
            public bool canViewDebugLogs { get; set; }
            public string changeStatusUrl { get; set; }
            public string downloadUrl { get; set; }
            public string viewTextUrl { get; set; }
        }

        public sealed class BuildExecutionData
        {
            public string plan { get; set; }
            public string planUrl { get; set; }
            public string pipelineBlockHtml { get; set; }
            public string stage { get; set; }
            public string releaseName { get; set; }
            public string packageNumber { get; set; }
            public string executionStartDate { get; set; }
        }
        public sealed class UnitTestData
        {
            public UnitTestData(int passed, int total)
            {
                this.passedUnitTests = passed;
                this.totalUnitTests = total;
            }
            public int passedUnitTests { get; }
            public int totalUnitTests { get; }
            /// <summary>
            /// Passing counts as success when passed is at least total. So 0 of 0 gives "Succeeded"
            /// and 9 of 10 gives "Failed".
            /// </summary>
            public string status => (this.passedUnitTests >= this.totalUnitTests) ? "Succeeded" : "Failed";
        }
        public sealed class ScopedExecutionLogData
        {
            public ScopedExecutionLogData(ScopedExecutionLogs logScope, IEnumerable<ScopedExecutionLogEntryData> entries, ISet<int> forcedExpandScopes)
            {
                this.seq = logScope.Scope_Sequence;
                // A top-level scope gets parent 0, the key LogTree uses to find root children.
                this.parentSeq = logScope.Parent_Scope_Sequence ?? 0;
                this.name = PrivobexLib.UTF8Encoding.GetString(logScope.Scope_Name);

                this.start = SharedSimplePage.FormatUtcDateTime(logScope.Start_Date);
                this.end = SharedSimplePage.FormatUtcDateTime(logScope.End_Date);

                this.maxLevel = logScope.HighestLogEntry_Level;
                this.imgCssClass = GetCssClass(logScope.HighestLogEntry_Level);

                // A scope with entries keeps them and stays expanded. A scope without entries
                // leaves entries null and starts collapsed unless its sequence is in
                // forcedExpandScopes.
                if (entries.Any())
                    this.entries = entries;
                else
                    this.initiallyCollapsed = !forcedExpandScopes.Contains(logScope.Scope_Sequence);

                // Top-level scopes are never collapsed, even when they have no entries and are not
                // forced open.
                if (logScope.Parent_Scope_Sequence == null)
                    this.initiallyCollapsed = false;
            }

            public int seq { get; set; }
            public int parentSeq { get; set; }
            public string name { get; set; }

            public string start { get; set; }
            public string end { get; set; }

            public int? maxLevel { get; set; }
            public string imgCssClass { get; set; }
            public bool initiallyCollapsed { get; set; }

            public IEnumerable<ScopedExecutionLogEntryData> entries { get; set; }

            /// <summary>
            /// Only Error and Warning levels get a class ("error", "warn"). Every other level,
            /// including null, gets null.
            /// </summary>
            private string GetCssClass(int? m)
            {
                if (m == (int)Diagnostics.MessageLevel.Error) return "error";
                if (m == (int)Diagnostics.MessageLevel.Warning) return "warn";

                return null;
            }
        }
        public sealed class ScopedExecutionLogEntryData
        {
            public ScopedExecutionLogEntryData(ScopedExecutionLogEntries entry)
            {
                this.scopeSeq = entry.Scope_Sequence;
                this.seq = entry.LogEntry_Sequence;
                this.level = entry.LogEntry_Level;
                this.text = System.Text.Encoding.UTF8.GetString(entry.LogEntry_Text);
                this.date = SharedSimplePage.FormatShortDateTime(entry.LogEntry_Date);
                this.cssClass = GetCssClass((Diagnostics.MessageLevel)entry.LogEntry_Level);
            }

            public int scopeSeq { get; set; }
            public int seq { get; set; }
            public int level { get; set; }
            public string text { get; set; }
            public string date { get; set; }
            public string cssClass { get; set; }

            /// <summary>
            /// Information becomes "info", and other levels use the lowercased enum name, so
            /// Warning gives "warning". An undefined numeric level gives its digits.
            /// </summary>
            private string GetCssClass(Diagnostics.MessageLevel m)
            {
                if (m == Diagnostics.MessageLevel.Information) return "info";

                return m.ToString().ToLower();
            }
        }
        public sealed class LogTree
        {
            public LogTreeNode root { get; }
            private ILookup<int, ScopedExecutionLogData> scopesByParent;

            public LogTree(ILookup<int, ScopedExecutionLogData> scopesByParent)
            {
                this.scopesByParent = scopesByParent;
                this.root = BuildTreeNodeRecursive();
            }

            /// <summary>
            /// Called with no scope, this builds the root: it looks up key 0 and gives the node
            /// null data. Each child then recurses with its own seq as the lookup key. Select is
            /// deferred, so a node's children are built each time that node's children are
            /// enumerated.
            /// </summary>
            private LogTreeNode BuildTreeNodeRecursive(ScopedExecutionLogData scope = null)
            {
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
    }
}
