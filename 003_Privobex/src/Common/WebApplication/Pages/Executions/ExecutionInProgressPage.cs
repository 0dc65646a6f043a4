/*
 * Shows the live view of an execution. The page renders a Knockout container that polls
 * GetProgress for status, timing and log lines, and offers a cancel link backed by
 * CancelExecution. Building child controls returns a 404 for an unknown execution. A pending
 * execution whose start time is more than ten seconds away is redirected to the details page.
 * GetProgress parses a log entry token from the client and returns the next token with each
 * result. BuildUrlForJob finds the job's executing run or falls back to the job history.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Otter;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Messaging;
using Privobex.Otter.Security;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Executions
{
    [CanonicalUrl("/executions/live")]
    [SecuredTaskRequired(SecuredTask.Executions_View)]
    internal sealed class ExecutionInProgressPage : ExecutionInProgressPageBase, IScopedByEnvironments
    {
        /// <summary>
        /// Only executions in the Executing run state are searched, and the first one whose job
        /// matches wins. With none, the job history URL is built with all three arguments null.
        /// </summary>
        public static string BuildUrlForJob(int jobId)
        {
            var exec = DB.Executions_GetExecutions(serverId: null, runState: ExecutionRunState.Executing).FirstOrDefault(e => e.Job_Id == jobId);
            if (exec != null)
                return BuildUrl(exec.Execution_Id);

            // No execution, fall back to the job history
            return JobsHistoryPage.BuildUrl(null, null, null);
        }

        private readonly Lazy<System.Collections.Generic.IEnumerable<int>> getEnvironmentIds;

        public ExecutionInProgressPage()
        {
            // As on the details page, ExecutionId is read only on the first access to
            // EnvironmentIds.
            this.getEnvironmentIds = new Lazy<System.Collections.Generic.IEnumerable<int>>(
                () => DB.Environments_GetEnvironmentsForContext(null, null, this.ExecutionId, null).Select(e => e.Environment_Id)
            );
        }

        public System.Collections.Generic.IEnumerable<int> EnvironmentIds => this.getEnvironmentIds.Value;

        public override ICombinedExecutionPageInfo GetExecutionInfo()
        {
            return OtterExecutionInfo.Create(DB.Executions_GetExecution(this.ExecutionId));
        }
        public override KnockoutContainerInput GetKnockoutContainerInput()
        {
            // CancelUrl is an empty string when the execution cannot be cancelled. Otherwise
            // executionId is appended to the query string, because CancelExecution reads it from
            // there. ReexecuteUrl is always null.
            return new KnockoutContainerInput
            {
                ExecutionId = this.ExecutionId,
                UpdateUrl = Privobex.Web.Handlers.DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, string, bool, object>(GetProgress)),
                ReexecuteUrl = null,
                DetailsUrl = ExecutionDetailsPage.BuildUrl(this.ExecutionId, null),
                CancelUrl = this.ExecutionInfo.CanCancel
                    ? Privobex.Web.Handlers.DynamicHttpHandling.GetProcessRequestDelegateUrl(new Action<HttpContext>(CancelExecution)) + "?executionId=" + this.ExecutionId
                    : string.Empty,
                RedirectUrl = this.RedirectUrl
            };
        }

        public override void AddBreadcrumb()
        {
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
        /// Ajax polling endpoint with privileges checked in the body. The client's showDebug can
        /// only narrow the result, since it is ANDed with the user's debug-log privilege.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [Privobex.Web.Handlers.WriteExceptionsAsText]
        [Privobex.Otter.WebApplication.Security.ForceManualTaskValidation]
        private static async Task<object> GetProgress(int executionId, string logEntryToken, bool showDebug)
        {
            var execution = await new DB.Context(false).Executions_GetExecutionAsync(executionId);

            WebUserContext.ValidatePrivileges(SecuredTask.Executions_View);

            showDebug = showDebug && WebUserContext.CanPerformTask(SecuredTask.Executions_ViewDebugLogs);

            // The incoming token is parsed before the status query, and the status's next token
            // goes back to the client as a string in nextLogEntryToken.
            var token = Otter.WebApplication.Pages.Executions.ExecutionLogToken.Parse(logEntryToken);
            var status = await ExecutionStatus.GetStatusAsync(executionId, token, showDebug);

            // A running execution has no End_Date, so its duration runs up to the current UTC
            // time. The hh format shows only the hours component, so 26 h 5 m 3 s formats as
            // 02:05:03.
            var duration = (execution.End_Date ?? DateTime.UtcNow) - execution.Start_Date;
            return new
            {
                currentOperation = status.CurrentOperation,
                message = execution.ExecutionStatus_Code,
                runState = execution.ExecutionRunState_Code,
                completed = execution.End_Date != null,

                startDate = WUtil.FormatUtcDateTime(execution.Start_Date, DateTimeFormat.Full),
                duration = duration.ToString("hh\\:mm\\:ss"),
                endDate = execution.End_Date == null ? (string)null : WUtil.FormatUtcDateTime(execution.End_Date.Value, DateTimeFormat.Full),

                percentComplete = status.PercentComplete,
                logContents = status.Log.Select(e => new LogEntryJsonObject(e)),
                serviceError = status.ServiceError,
                nextLogEntryToken = status.NextLogEntryToken.ToString(),
                appName = PrivobexLib.ApplicationName
            };
        }

        /// <summary>
        /// Cancellation goes through the service messenger and needs Jobs_Manage, a different task
        /// from the page's Executions_View. A missing or non-numeric executionId makes int.Parse
        /// throw. An unknown ID ends the request with no message and no redirect.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [Privobex.Otter.WebApplication.Security.ForceManualTaskValidation]
        internal static void CancelExecution(HttpContext context)
        {
            var executionId = int.Parse(context.Request.QueryString["executionId"]);
            var execution = DB.Executions_GetExecution(executionId);
            if (execution != null)
            {
                WebUserContext.ValidatePrivileges(SecuredTask.Jobs_Manage);

                OtterService.Messenger.SendMessage(new CancelExecutionMessage(executionId));
                // The redirect back to this live page comes only after the message is sent.
                context.Response.Redirect(BuildUrl(executionId));
            }
        }

        public static string BuildUrl(int executionId, string redirectUrl = null)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ExecutionInProgressPage>(SimplePageBase.Arg("ExecutionId", executionId), SimplePageBase.Arg("RedirectUrl", redirectUrl));
        }
        /// <summary>
        /// Optional query-string argument passed on to the client script as RedirectUrl.
        /// </summary>
        [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public string RedirectUrl { get; set; }
        protected override void CreateChildControls()
        {
            if (this.ExecutionInfo == null)
                throw new System.Web.HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");

            this.Title = this.ExecutionInfo.PageTitle;

            // Duration makes the 10-second test work in both directions. A pending execution
            // starting 30 s from now, or one whose start passed 30 s ago, goes to the details
            // page, while one 5 s away stays on the live view.
            if (this.ExecutionInfo.RunStateCode == ExecutionRunState.Pending && this.ExecutionInfo.StartDate.Subtract(DateTime.UtcNow).Duration() > TimeSpan.FromSeconds(10))
            {
                this.Context.Response.RedirectAndCompleteRequest(ExecutionDetailsPage.BuildUrl(this.ExecutionInfo.Id));
                // Returning here keeps any controls from being built after the redirect.
                return;
            }

            this.AddBreadcrumb();

            // The administration link appears only for users who may configure the product; others
            // see plain text. The cast gives both branches of the conditional one type.
            this.MainContent.Add(
                new Privobex.Web.Controls.Layout.ContentContainer(
                    new InfoBox(InfoBoxType.Warning, new Div($"No executions can occur when the {PrivobexLib.ApplicationName} service is not running. Visit the ", !WebUserContext.CanPerformTask(SecuredTask.Admin_ConfigureOtter) ? new Span("administration section") : (Privobex.Web.Controls.ISimpleControl)new A(ExecutionInProgressPage.AdminOverviewBuildUrl(), "administration section"), " to start the service.", new P("Refresh this page to hide this message once the service is started.")))
                    {
                        // The warning shows only when configuration does not turn it off and the
                        // service reports Stopped.
                        Visible = OtterConfig.Web.IgnoreServiceWarning == false && Otter.WebApplication.OtterService.GetStatus() == Otter.WebApplication.ExtendedServiceStatus.Stopped
                    },
                    new KnockoutContainer(this)
                    {
                        EntryPoint = "ExecutionInProgressPage.Init",
                        InputArguments = this.GetKnockoutContainerInput()
                    }
                )
            );
        }
        private sealed class LogEntryJsonObject
        {
            public LogEntryJsonObject(ExecutionLogEntry entry)
            {
                this.text = entry.Message;
                // Levels map by range: below Information is debug, below Warning is info, below
                // Error is warning, and Error or above is error. A Warning entry fails the first
                // two tests and passes the third, giving warning.
                this.@class = entry.Level < MessageLevel.Information ? "debug" : (entry.Level < MessageLevel.Warning ? "info" : (entry.Level < MessageLevel.Error ? "warning" : "error"));
            }

            public string text
            {
                get;
            }

            public string @class
            {
                get;
            }
        }
    }
}
