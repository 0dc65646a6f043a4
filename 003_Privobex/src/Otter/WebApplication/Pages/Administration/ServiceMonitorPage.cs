/*
 * Renders an admin page showing the background service's status, its live output and its task
 * runners, and serves the AJAX calls behind that page. CreateChildControls opens a message
 * subscription and passes its id inside liveOutputUrl to the client entry point. The client then
 * calls GetServiceStatus with that id, which drains the queued messages and pairs them with
 * current service and executer status. Each task runner row carries a RunUrl that calls
 * RunExecuter by name, and RestartWebApp backs both the restart link and the client's restartUrl.
 */
using System.Collections.Immutable;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Otter;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Diagnostics;
using Privobex.Otter.Extensions;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Resources;
using Privobex.Otter.WebApplication.SimpleHandlers.Api;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration;

[PageTitle("Service Status")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[CanonicalUrl("/administration/service-status")]
internal sealed class ServiceMonitorPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ServiceMonitorPage>();

    protected override void CreateChildControls()
    {
        // A new subscription is opened on every render, so each page view reads its own message
        // stream; the id reaches GetServiceStatus only through the sessionId query value built
        // below.
        var sessionId = SubscriptionMessenger.CreateSubscription();

        var output = new Div { Class = "live-output" };

        ClusterNodes? primaryNode = null;

        // primaryNode stays null outside high-availability mode, or when no node is both live and
        // primary, and that null hides the cluster InfoBox through its Visible test.
        if (OtterConfig.Service.HighAvailabilityMode)
            primaryNode = DB.ClusterNodes_GetNodes("S").FirstOrDefault(n => n.Live_Indicator && n.Primary_Indicator);

        this.MainContent.Add(
            new OtterAdminBanner(this.Title),
            new ContentContainer(
                InfoBox.Info(
                    new P(
                        "The Otter service performs executions (builds, deployments, etc.) and other background tasks including agent updates and retention policies. ",
                        "This page shows the service status, service output, and lists the task runners that are currently defined in the system. See the "
                    )
                ),
                new InfoBox(InfoBoxType.NoIcon, new P($"Otter is running as a cluster. Most of these tasks will be run by the primary node, which is currently {primaryNode?.Node_Name}.")) { Visible = primaryNode != null },
                new KnockoutContainer(this)
                {
                    EntryPoint = "BmServiceMonitorPage",
                    AdditionalDependencies = { ClientResources.RestartMan_js },
                    InputArguments = new
                    {
                        liveOutputUrl = $"{Ajax.GetUrl(GetServiceStatus)}?sessionId={sessionId}",
                        restartUrl = Ajax.GetUrl((Action)RestartWebApp),
                        serviceName = OtterServiceMessenger.ServiceName,
                        webAppStartupTime = HealthHandler.StartupTime
                    }
                },
                new TitledContainer(
                    new TitledContainerHeading("Local Service Output", new ActionHyperLink(ActionHandlerDirective.Create((Action)RestartWebApp), "Restart Service")),
                    new StyledTable(new StyledTableRow(output))
                )
            )
        );
    }

    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    private static void RestartWebApp() => RestartMan.RestartProcess();

    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    private static async Task<object?> GetServiceStatus(string sessionId)
    {
        // Guid.Parse throws a FormatException when sessionId is not a GUID, so a malformed request
        // fails before any status is fetched.
        var subscriptionId = Guid.Parse(sessionId);
        var messages = SubscriptionMessenger.GetMessages(ref subscriptionId);

        // The service status and executer status are awaited one after the other, not in parallel.
        var status = await OtterServiceMessenger.GetStatusAsync();
        var executerStatus = await OtterServiceMessenger.GetExecuterStatusAsync();

        return new
        {
            ServiceStatus = status.Status.ToString(),
            ErrorText = status.ErrorText,
            RestartPending = false,
            UpdatePending = false,
            TaskRunners = executerStatus.Select(
                e => new
                {
                    TaskRunnerName = e.TaskRunnerName,
                    LastRunTime = WUtil.FormatUtcDateTime(e.LastRunTime?.UtcDateTime) ?? "never",
                    NextRunTime = WUtil.FormatUtcDateTime(e.NextRunTime?.UtcDateTime) ?? "never",
                    RunUrl = Ajax.GetUrl(RunExecuter) + "?name=" + Uri.EscapeDataString(e.TaskRunnerName),
                    Subtasks = e.Subtasks.Select(t => new
                    {
                        t.Id,
                        StartTime = WUtil.FormatUtcDateTime(t.StartTime.UtcDateTime),
                        Duration = GetTimeSpanText(DateTimeOffset.Now - t.StartTime),
                        t.Description
                    })
                }
            ),
            ServiceOutput = (messages ?? []).Select(m => new
            {
                MessageClasses = m.Level switch
                {
                    MessageLevel.Debug => "debug",
                    MessageLevel.Information => "info",
                    MessageLevel.Warning => "warning",
                    MessageLevel.Error => "error",
                    _ => string.Empty
                },
                MessageText = m.Message
            })
        };
    }

    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    private static void RunExecuter(AhHttpContext context)
    {
        var name = context.Request.QueryString["name"];
        // A missing or empty name does nothing rather than asking the service to run a runner.
        if (!string.IsNullOrEmpty(name))
            OtterServiceMessenger.RunExecuter(name);
    }

    private static string GetTimeSpanText(TimeSpan timeSpan)
    {
        // Example: 125.5 seconds gives Floor(125.5 / 60) = 2 and 125.5 % 60 = 5.5, shown as "2min
        // 5.50s".
        var seconds = timeSpan.TotalSeconds;
        return $"{Math.Floor(seconds / 60.0):0}min {seconds % 60.0:0.00}s";
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new JavascriptResource("/pages/administration/servicemonitorpage.cs.js"));
    }
}
