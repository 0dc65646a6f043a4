/*
 * Renders the details view of one execution as a Knockout client page and serves log entries for
 * it on demand. Building child controls first throws a 404 for an unknown execution, then sets the
 * title and banner and assembles the client input, including a log tree read from the database.
 * The tree holds every entry of the root scope and warning-level entries from other scopes. Any
 * ancestor of a scope whose highest level is 20 or more is loaded in full. Entries for other
 * scopes come later through the GetLogEntries Ajax method, whose URL is handed to the client
 * script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Executions
{
    [CanonicalUrl("/executions/details")]
    [SecuredTaskRequired(SecuredTask.Executions_View)]
    internal sealed class ExecutionDetailsPage : ExecutionDetailsPageBase, IScopedByEnvironments
    {
        private readonly Lazy<IEnumerable<int>> getEnvironmentIds;

        public ExecutionDetailsPage()
        {
            // The lambda reads ExecutionId only when EnvironmentIds is first read, not during
            // construction, and Lazy keeps the sequence it returns for the life of this page
            // instance.
            this.getEnvironmentIds = new Lazy<IEnumerable<int>>(
                () => DB.Environments_GetEnvironmentsForContext(null, null, this.ExecutionId, null).Select(e => e.Environment_Id)
            );
        }

        public IEnumerable<int> EnvironmentIds => this.getEnvironmentIds.Value;

        public override ICombinedExecutionPageInfo GetExecutionInfo()
        {
            return OtterExecutionInfo.Create(DB.Executions_GetExecution(this.ExecutionId));
        }
        public override KnockoutContainerInput GetKnockoutContainerInput()
        {
            // buildExecution is always an empty object here. logs comes from CreateLogTree and is
            // null when the execution has no root scope. getLogEntriesUrl lets the client call
            // GetLogEntries for scopes not loaded up front.
            return new KnockoutContainerInput
            {
                executionId = this.ExecutionInfo.Id,
                buildExecution = new BuildExecutionData(),
                canViewDebugLogs = this.ExecutionInfo.CanViewDebugLogs,
                execution = new ExecutionData(this.ExecutionInfo),
                logs = this.CreateLogTree(),
                getLogEntriesUrl = Privobex.Web.Handlers.DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, int, object>(GetLogEntries))
            };
        }

        public override void AddBreadcrumb()
        {
            // A server name gives a banner whose breadcrumb links back to that server; without
            // one, a plain administration banner with the same heading is used.
            if (this.ExecutionInfo.ServerName != null)
            {
                this.MainContent.Add(
                    new Banner(
                        new BannerSection(
                            new Breadcrumb().Add(this.ExecutionInfo.ServerName, this.ExecutionInfo.ServerUrl),
                            new H1("Execution Details")
                        )
                    )
                );
            }
            else
            {
                this.MainContent.Add(new SimpleAdministrationBanner("Execution Details"));
            }
        }

        /// <summary>
        /// Ajax endpoint for one scope's entries, with privileges checked in the body. An unknown
        /// execution ID throws before the check, and debug entries depend on the current user's
        /// privilege, not on any request argument.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [Privobex.Otter.WebApplication.Security.ForceManualTaskValidation]
        private static async System.Threading.Tasks.Task<object> GetLogEntries(int executionId, int scopeSequence)
        {
            var exec = await new DB.Context(false).Executions_GetExecutionAsync(executionId);
            if (exec == null)
                throw new InvalidOperationException("Invalid execution ID.");

            WebUserContext.ValidatePrivileges(SecuredTask.Executions_View);

            bool showDebug = WebUserContext.CanPerformTask(SecuredTask.Executions_ViewDebugLogs);

            var entries = await new DB.Context(false).Executions_GetLogEntriesAsync(executionId, scopeSequence, isDebug: showDebug);
            return entries.Select(e => new ScopedExecutionLogEntryData(e));
        }

        public static string BuildUrl(int executionId, bool? noAutoRedirect = null)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ExecutionDetailsPage>(SimplePageBase.Arg("ExecutionId", executionId), SimplePageBase.Arg("NoAutoRedirect", noAutoRedirect));
        }
        protected override void CreateChildControls()
        {
            // A missing execution becomes an HTTP 404 before any controls are added.
            if (this.ExecutionInfo == null)
                throw new System.Web.HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");

            this.Title = this.ExecutionInfo.PageTitle;

            // Building the input here runs CreateLogTree and its database reads during
            // child-control creation.
            var knockout = new KnockoutContainer(this)
            {
                EntryPoint = "BmOtterScriptExecutionDetailsPage.Init",
                InputArguments = this.GetKnockoutContainerInput()
            };

            this.AddBreadcrumb();

            this.MainContent.Add(
                new Privobex.Web.Controls.Layout.ContentContainer(knockout)
            );
        }

        /// <summary>
        /// Returns null when no scope lacks a parent. Otherwise returns a tree grouped by parent
        /// sequence, in which each scope carries its loaded entries and the set of forced-expanded
        /// sequences.
        /// </summary>
        private LogTree CreateLogTree()
        {
            var forcedExpandedScopes = new HashSet<int>();
            List<ScopedExecutionLogs> allLogScopes;
            List<ScopedExecutionLogEntries> logEntries;
            ILookup<int, ScopedExecutionLogEntryData> warningLogsByScope;
            using (var context = new DB.Context())
            {
                // Get all scopes
                allLogScopes = context.Executions_GetExecutionLogScopes(this.ExecutionId).ToList();

                // Get the entries of the root scope
                var rootScope = (from s in allLogScopes orderby s.Scope_Sequence where s.Parent_Scope_Sequence == null select s).FirstOrDefault();
                if (rootScope == null)
                {
                    return null;
                }
                // The root scope is always loaded in full, at the debug setting of the page's
                // execution info.
                logEntries = context.Executions_GetLogEntries(this.ExecutionId, rootScope.Scope_Sequence, isDebug: this.ExecutionInfo.CanViewDebugLogs).ToList();

                // Get all entries where warning or above
                logEntries.AddRange(context.Executions_GetLogEntries(this.ExecutionId, beforeValue: 20, isDebug: this.ExecutionInfo.CanViewDebugLogs).Where(e => e.Scope_Sequence != rootScope.Scope_Sequence));

                // Auto-expand all scopes with warnings or errors
                foreach (var sc in allLogScopes)
                {
                    // The walk starts at the scope's parent, so the warning scope itself is not
                    // added to forcedExpandedScopes and keeps only its warning-level entries.
                    // Example: root 1, child 2, grandchild 3 with a warning. Scope 2 is added and
                    // reloaded in full, 1 is added without a reload, and the walk stops at the
                    // root's null parent, giving {2, 1}.
                    if (sc.HighestLogEntry_Level >= 20)
                    {
                        var currentId = sc.Parent_Scope_Sequence;
                        while (currentId.HasValue)
                        {
                            // First throws if a parent sequence is not among the loaded scopes.
                            var s = allLogScopes.First(z => z.Scope_Sequence == currentId);

                            // An ancestor shared by several warning scopes is loaded only once, and
                            // the root is never loaded again; any of the ancestor's entries from the
                            // level query are replaced by the full load.
                            if (forcedExpandedScopes.Add(currentId.Value) && currentId != rootScope.Scope_Sequence)
                            {
                                logEntries.RemoveAll(e => e.Scope_Sequence == currentId);
                                logEntries.AddRange(context.Executions_GetLogEntries(this.ExecutionId, currentId, isDebug: this.ExecutionInfo.CanViewDebugLogs));
                            }

                            currentId = s.Parent_Scope_Sequence;
                        }
                    }
                }

                // Indexing a lookup with a scope that has no entries yields an empty sequence, so
                // every scope gets a list.
                warningLogsByScope = (from e in logEntries select new ScopedExecutionLogEntryData(e)).ToLookup(e => e.scopeSeq);
            }

            // Create the tree
            return new LogTree(
                (from s in allLogScopes select new ScopedExecutionLogData(s, warningLogsByScope[s.Scope_Sequence], forcedExpandedScopes)).ToLookup(s => s.parentSeq)
            );
        }
    }
}
