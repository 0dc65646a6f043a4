/*
 * Backs the service administration page. Loading the page subscribes to the service's log messages
 * and hands the subscription id to the client with the service name. The client then calls
 * GetServiceStatus with that id to get status, start and stop availability, executor schedules
 * with running tasks, and the log messages. So the subscription must exist before the first status
 * call. The other AJAX methods start or stop the service or run one executor by name. Each returns
 * nothing, so its effect shows only through a later status call.
 */
using System;
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration
{
    [PageTitle("Otter Service")]
    [CanonicalUrl("/administration/service")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class ServiceConfigurationPage : OtterDpPageBase<object>
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ServiceConfigurationPage>();

        public override object CreateInitialData()
        {
            // This id comes back as GetServiceStatus's sessionId and is parsed as a Guid, so the
            // client must return it unchanged.
            var subscriptionId = OtterService.SubscribeToServiceLogs();
            return new
            {
                ServiceName = OtterService.ServiceName,
                SubscriptionId = subscriptionId
            };
        }

        [AjaxMethod]
        private static object GetServiceStatus(string sessionId)
        {
            // Guid.Parse throws on a null or malformed id. A null message list is replaced by an
            // empty array below.
            var msgs = OtterService.GetServiceLogMessages(Guid.Parse(sessionId));
            var status = OtterService.GetStatus();

           // CanStart is true only when the status is Stopped, and CanStop only when it is
           // Running; any other status disables both. OperationsStarted mirrors
           // OtterService.CanStop, and OperationsStopped mirrors CanStart. A null formatted run
           // time becomes "never". RunningFor is the current UTC time minus the task's start time.
           // Message levels map to lowercase names, and any other level becomes an empty string.
           return new
            {
                Status = status.ToString(),
                Uptime = "",
                CanStart = status == ExtendedServiceStatus.Stopped,
                CanStop = status == ExtendedServiceStatus.Running,
                OperationsStarted = OtterService.CanStop,
                OperationsStopped = OtterService.CanStart,
                ExecutorStatuses = OtterService.GetExecuterStatus()
                                .Select(e => new
                                {
                                    Name = e.ExecuterName,
                                    LastExecuted = WUtil.FormatUtcDateTime(e.LastRunTime) ?? "never",
                                    NextExecution = WUtil.FormatUtcDateTime(e.NextRunTime) ?? "never",
                                    RunningTasks = e.RunningTasks.Select(t => new
                                    {
                                        Id = t.Id,
                                        RunningTime = WUtil.FormatUtcDateTime(t.StartTime),
                                        RunningFor = WUtil.TimeSpan.GetTimeSpanText(DateTime.UtcNow - t.StartTime),
                                        Description = t.Description
                                    })
                                }),
                Messages = (msgs ?? new Privobex.Messaging.ServiceLogMessage[0])
                  .Select(m => new
                  {
                      Level = AH.Switch<Privobex.Diagnostics.MessageLevel, string>(m.Level)
                          .Case(Privobex.Diagnostics.MessageLevel.Debug, "debug")
                          .Case(Privobex.Diagnostics.MessageLevel.Information, "info")
                          .Case(Privobex.Diagnostics.MessageLevel.Warning, "warning")
                          .Case(Privobex.Diagnostics.MessageLevel.Error, "error")
                          .Default(string.Empty)
                          .End(),
                      Message = m.Message,
                  })
            };
        }

        [AjaxMethod]
        private static void StartService()
        {
            OtterService.Start();
        }

        [AjaxMethod]
        private static void StopService()
        {
            OtterService.Stop();
        }

        [AjaxMethod]
        private static void RunExecuter(string executerName)
        {
            // The name is passed through as given. Nothing here checks that such an executer
            // exists.
            OtterService.RunExecuter(executerName);
        }
    }
}
