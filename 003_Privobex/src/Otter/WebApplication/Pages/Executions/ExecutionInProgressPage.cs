/*
 * Renders a live progress page for one execution and serves the AJAX calls that page makes.
 * CreateChildControlsAsync returns 404 for an unknown execution and redirects stale executions in
 * run state "P" to the details page. Otherwise it adds a banner, a service-stopped warning and a
 * Knockout container whose inputs carry the URLs the client script uses. The script polls
 * GetProgress, passing back the sequence number from the previous reply, and may call
 * CancelExecution, which records the cancel and redirects back here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Web.ClientResources.PrivobexLibWebCR;
using DB = Privobex.Otter.Data.DB;

namespace Privobex.Otter.WebApplication.Pages.Executions;

[CanonicalUrl("/executions/execution-in-progress")]
[SecuredTaskRequired(OtterSecuredTask.Executions_View)]
internal sealed class ExecutionInProgressPage : ExecutionPageBase
{
    /// <summary>
    /// Optional; handed unchanged to the client script through KnockoutContainerInput.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string RedirectUrl { get; set; }

    public static string BuildUrl(int executionId, string redirectUrl = null)
    {
        return HttpArgumentProvider.BuildUrl<ExecutionInProgressPage>(
            Arg("ExecutionId", executionId),
            Arg("RedirectUrl", redirectUrl)
        );
    }

    /// <summary>
    /// Adds the jQuery UI resource after the base page's resources.
    /// </summary>
    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        ((IClientResourceHost)this).IncludeClientResources(jqui);
    }

    protected override async Task CreateChildControlsAsync()
    {
        this.Title = "Execution #" + this.ExecutionId;

        // Title is set before this check, so the 404 message uses the same ExecutionId.
        if (this.ExecutionInfo == null)
            throw new HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");

        bool showDebug = this.Context.Request.Cookies["ShowLiveDebug"] == null || (this.Context.Request.Cookies["ShowLiveDebug"].Value == "Y");

        // Duration() makes the gap absolute, so a start 10 seconds on either side of now counts;
        // for example, a start 30 seconds ago gives 30 > 10 and redirects.
        if (this.ExecutionInfo.ExecutionRunState_Code == "P" && (this.ExecutionInfo.Start_Date - DateTime.UtcNow).Duration() > TimeSpan.FromSeconds(10))
        {
            this.Context.Response.Redirect(ExecutionDetailsPage.BuildUrl(this.ExecutionInfo.Execution_Id));
            return;
        }

        AhControls.Add(
            this.MainContent,
            new OtterBanner(this.ExecutionInfo, this.Title),
            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Warning,
                    new Div(
                         "No executions can occur when the Otter service is not running. Visit the ",
                         UserContext.Current.CanPerformTask(new(OtterSecuredTask.Admin_ConfigureOtter)) ? new A(AdministrationOverviewPage.BuildUrl(), "administration section") : new Span("administration section"),
                        " to start the service.",
                        new P("Refresh this page to hide this message once the service is started.")
                    )
                )
                {
                    // The warning shows only when the setting does not ignore it and the service
                    // reports Stopped; the status is fetched once per page build.
                    Visible = !OtterConfig.Web.IgnoreServiceWarning && (await OtterServiceMessenger.GetStatusAsync()).Status == ExtendedServiceStatus.Stopped
                },
                new KnockoutContainer(this)
                {
                    EntryPoint = "ExecutionInProgressPage.Init",
                    InputArguments = new KnockoutContainerInput
                    {
                        ExecutionId = this.ExecutionId,
                        UpdateUrl = Ajax.GetUrl((System.Func<int, int, bool, Task<object>>)GetProgress),
                        DetailsUrl = ExecutionDetailsPage.BuildUrl(this.ExecutionId),
                        CancelUrl = this.ExecutionInfo.CanceledOn_Date == null ? Ajax.GetUrl(CancelExecution) + "?executionId=" + this.ExecutionId : string.Empty,
                        RedirectUrl = this.RedirectUrl
                    }
                }
            )
        );
    }

    [AjaxMethod]
    internal static async Task CancelExecution(AhHttpContext context)
    {
        // int.Parse throws if executionId is missing or not a number.
        var executionId = int.Parse(context.Request.QueryString["executionId"]);
        // The canceling user's name is null when there is no current user or user info.
        await DB.Executions_CancelExecutionAsync(executionId, UserContext.Current?.UserInfo?.Name);
        context.Response.Redirect(BuildUrl(executionId));
    }

    [AjaxMethod]
    [WriteExceptionsAsText]
    private static async Task<object> GetProgress(int executionId, int minimumEntrySeq, bool showDebug)
    {
        var execution = await DB.Executions_GetExecutionAsync(executionId);
        // minimumEntrySeq selects which log entries come back; the reply's nextMinimumEntrySeq is
        // the value for the next poll.
        var status = await ExecutionStatus.GetStatusAsync(executionId, minimumEntrySeq, showDebug, execution.ClusterNode_Id);

        // A running execution is measured up to now; a start of 10:00:00 with no end, polled at
        // 10:01:05, gives "00:01:05". The hh format shows only the hours part, so whole days are
        // not shown.
        var elapsed = (execution.End_Date ?? DateTime.UtcNow) - execution.Start_Date;

        return new
        {
            currentOperation = status.CurrentOperation,
            executionStatus = execution.ExecutionStatus_Code,
            executionRunState = execution.ExecutionRunState_Code,
            isCanceled = execution.CanceledOn_Date != null,
            startDate = WUtil.FormatUtcDateTime(execution.Start_Date),
            duration = elapsed.ToString(@"hh\:mm\:ss"),
            estimatedDuration = (string)null,
            percentComplete = status.PercentComplete,
            log = status.Log.Select(e => new LogEntryJsonObject(e)),
            serviceError = status.ServiceError,
            nextMinimumEntrySeq = status.NextMinimumEntrySeq,
            appName = PrivobexLib.ApplicationName
        };
    }

    /// <summary>
    /// The dark-mode stylesheet comes after the base stylesheet.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/executions/executioninprogresspage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/executions/executioninprogresspage.cs.js"));

        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource("/pages/executions/executioninprogresspage.cs.darkmode.css"));
    }

    private sealed class LogEntryJsonObject
    {
        public LogEntryJsonObject(ExecutionLogEntry entry)
        {
            this.text = entry.Message;
            // Levels are tested from highest down, so each entry gets the first band it reaches; a
            // Warning entry yields "warning", and anything below Information yields "debug".
            this.@class = entry.Level >= MessageLevel.Error ? "error" : entry.Level >= MessageLevel.Warning ? "warning" : entry.Level >= MessageLevel.Information ? "info" : "debug";
        }

        public string text { get; }
        public string @class { get; }
    }

    /// <summary>
    /// Serialized as the input arguments passed to ExecutionInProgressPage.Init.
    /// </summary>
    public sealed class KnockoutContainerInput
    {
        public int ExecutionId { get; set; }

        public string UpdateUrl { get; set; }
        public string DetailsUrl { get; set; }
        public string CancelUrl { get; set; }
        public string RedirectUrl { get; set; }
    }
}
