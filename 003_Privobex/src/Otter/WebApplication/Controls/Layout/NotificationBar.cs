/*
 * Shows admin notifications at the top of a page: an empty wrapper div plus a script that loads
 * the `GetNotifications` Ajax fragment into it and reloads it every 10 seconds.
 * `GetNotificationsAsync` builds the list only for users who may configure Otter. It checks, in
 * this order: service status, extension load results, the required extensions, raft load errors
 * and license expiry. Each entry becomes a `Notification` div whose CSS class is its type. Raft
 * load errors are computed once through a static `Lazy` and then shared by every request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Otter.WebApplication.Pages.Administration.Extensions;
using Privobex.Otter.WebApplication.Pages.Administration.Licensing;
using Privobex.Otter.WebApplication.Pages.Rafts;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.Otter.WebApplication.Controls.Layout
{
    public sealed class NotificationBar : ISimpleControl
    {
        /// <summary>
        /// Member names are written as CSS classes by `Notification.WriteHtml`, so they stay
        /// lower-case and must match the stylesheet's class names.
        /// </summary>
        private enum NotificationType
        {
            error,
            warning,
            update,
            status
        }

        private sealed class Notification : Div
        {
            public NotificationType Type { get; set; }

            public Notification(NotificationType type, object content)
                : base(content)
            {
                this.Type = type;
                // Inserting at index 0 makes "content" the first class, ahead of any classes the
                // base constructor added.
                this.Classes.Insert(0, "content");
            }
            public Notification(NotificationType type, params object[] content)
                : base(content)
            {
                this.Type = type;
                this.Classes.Insert(0, "content");
            }

            protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
            {
                // `Type` is formatted with the enum's `ToString`, so `NotificationType.warning`
                // gives `class="content-container notification-bar warning"`.
                writer.WriteLine($"<div class=\"content-container notification-bar {this.Type}\">");
                base.WriteHtml(writer);
                writer.WriteLine("</div>");
            }
        }

        /// <summary>
        /// With `ExecutionAndPublication`, `GetRaftLoadErrors` runs once, on the first request that
        /// reads `Value`. Concurrent callers wait for it and share the one list. Rafts fixed or
        /// added later are not re-checked while this static is alive.
        /// </summary>
        private static readonly Lazy<IList<string>> getRaftLoadErrors = new Lazy<IList<string>>(GetRaftLoadErrors, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
        {
            writer.Write("<div id=\"notification-bar-wrapper\"></div>");

            // The wrapper div is always written. The polling script is left out only for anonymous
            // users when anonymous live notifications are disabled.
            if (!WebUserContext.IsAnonymous || !OtterConfig.Web.DisableAnonymousLiveNotifications)
            {
                writer.Write("<script type=\"text/javascript\">$(function(){");
                writer.Write("var fn = function(){");

                // A jQuery `load` URL with a space and a selector inserts only the matched
                // `#notifications` element from the response, not the whole body.
                string url = Ajax.GetUrl(GetNotifications) + " #notifications";
                // The next poll is scheduled from the `load` callback rather than with
                // `setInterval`, so a new request starts 10 seconds after the previous one
                // completes and requests never overlap.
                string onSuccess = "function(){ setTimeout(fn, 10000);}";

                writer.Write($"$('#notification-bar-wrapper').load('{url}', [], {onSuccess});");
                writer.Write("}; fn();");

                writer.Write("});</script>");
            }
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        [LicenseNotRequired]
        private static async Task GetNotifications(AhHttpContext context)
        {
            var notifications = await GetNotificationsAsync();
            // A null list means no user or no configure rights. Nothing is written, so no
            // `#notifications` element reaches the page.
            if (notifications != null)
            {
                // The ID must match the `#notifications` selector in the polling script, or the
                // client inserts nothing.
                ISimpleControl div = new Div(notifications) { ID = "notifications" };
                using var writer = new SlimHtmlTextWriter(context.Response.Output);
                div.WriteHtml(writer);
            }
        }

        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
        private static void UnincluseService() => OtterConfig.Web.IgnoreServiceWarning = true;

        private static async Task<IEnumerable<Notification>> GetNotificationsAsync()
        {
            // Returning null, not an empty list, tells the Ajax handler to write no markup at all.
            if (!WebUserContext.IsAvailable || !WebUserContext.CanPerformTask(OtterSecuredTask.Admin_ConfigureOtter))
                return null;

            var notifications = new List<Notification>();

            if (!OtterConfig.Web.IgnoreServiceWarning)
            {
                var serviceInfo = await OtterServiceMessenger.GetStatusAsync();
                if (serviceInfo.Status == ExtendedServiceStatus.Stopped)
                    notifications.Add(new Notification(NotificationType.error, new A(ServiceMonitorPage.BuildUrl(), "Severe Error: The Otter Service is not running.")));
            }

            // Waiting here makes sure `GetExtensions` returns the full set with final load
            // results, not a partial list from an extension scan still in progress.
            await ExtensionsManager.WaitForInitializationAsync();

            var extensions = ExtensionsManager.GetExtensions();

            // One error covers both having no extensions and having no loaded extensions.
            if (!extensions.Any() || extensions.All(e => !e.LoadResult.Loaded))
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(new A(ExtensionsOverviewPage.BuildUrl(), "Severe Error: Extensions could not be loaded."))));
            // This check is separate from the one above, so a page can show both errors when
            // failed extensions also recorded load exceptions.
            if (extensions.Any(e => !e.LoadResult.Loaded && (e.LoadResult.LoadExceptions?.Any() ?? false)))
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(new A(ExtensionsOverviewPage.BuildUrl(), "Severe Error: At least one extension is deprecated and must be updated."))));

            // The loop stops at the first missing or unloaded name, so at most one warning
            // appears. If both Windows and Linux are missing, only Windows is named.
            foreach (var requiredExtension in new[] { "PrivobexCore", "Windows", "Linux", "Scripting" })
            {
                var ext = extensions.FirstOrDefault(e => e.Name == requiredExtension);
                if (ext == null || !ext.LoadResult.Loaded)
                {
                    notifications.Add(new Notification(NotificationType.warning, InfoBlock.Warning(new A(ExtensionsOverviewPage.BuildUrl(), $"Warning: The {requiredExtension} extension is not loaded; key Otter features may not be available."))));
                    break;
                }
            }

            var raftLoadErrors = getRaftLoadErrors.Value;
            if (raftLoadErrors.Count > 0)
            {
                // Each cached error string becomes its own error entry linking to the rafts list.
                foreach (var error in raftLoadErrors)
                {
                    notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(new A(ListRaftsPage.BuildUrl(), $"Error: {error}"))));
                }
            }

            // The null-conditional chain gives null when there is no licensing info, no key or no
            // expiry date.
            var licenseExpiryDate = LicensingInformation.Current?.LicenseKey?.ExpiresDate;
            // Expiry is checked first, so an expired key shows the error and none of the warnings
            // below.
            if (licenseExpiryDate.HasValue && licenseExpiryDate.Value <= DateTime.Now)
            {
                notifications.Add(new Notification(NotificationType.error, new A("Error: Your license key has expired.") { Href = LicensingOverviewPage.BuildUrl() }));
            }
            else if (LicensingInformation.Current?.LicenseKey?.LicenseType == OtterLicenseType.Trial)
            {
                var daysRemaining = (int)(licenseExpiryDate.Value.Subtract(DateTime.Now)).TotalDays;
                notifications.Add(new Notification(NotificationType.warning, new A($"Warning: Your Otter Trial license will expire in {daysRemaining} day(s).") { Href = LicensingOverviewPage.BuildUrl() }));
            }
            else if (licenseExpiryDate.HasValue && licenseExpiryDate.Value.Subtract(DateTime.Now).TotalDays <= 45)
            {
                var daysRemaining = (int)(licenseExpiryDate.Value.Subtract(DateTime.Now)).TotalDays;
                notifications.Add(new Notification(NotificationType.warning, new A($"Warning: Your Otter license will expire in {daysRemaining} day(s).") { Href = LicensingOverviewPage.BuildUrl() }));
            }

            return notifications;
        }

        /// <summary>
        /// Every raft row is tried with `Factory.CreateRaft` and the instance is thrown away. Any
        /// exception counts as a load failure and is turned into a message with the raft's name and
        /// ID.
        /// </summary>
        private static IList<string> GetRaftLoadErrors()
        {
            List<string> errors = new List<string>();
            var rafts = DB.Context.Default.Rafts_GetRafts();
            foreach (var raft in rafts)
            {
                try
                {
                    var resolved = Factory.CreateRaft(raft);
                }
                catch (Exception)
                {
                    errors.Add($"Raft {raft.Raft_Name} (ID={raft.Raft_Id}) could not be loaded, likely due to a missing extension. Otter may not function correctly until this is resolved.");
                }
            }

            return errors;
        }
    }
}
