/*
 * Shows whether detailed diagnostic collection is on and lets an administrator switch it on for
 * thirty days or off at once. Both states are held in OtterConfig.Diagnostics.LoupeEnabledUntil,
 * and IsLoupeEnabled decides which panel and button appear. Each button writes that setting first,
 * then runs the "Service Heartbeat" executer so the service process picks up the change, and only
 * then closes the modal.
 */
using System;
using Privobex.Diagnostics;
using Privobex.Otter.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs
{
    [PageTitle("Configure Collection & Transmission")]
    [CanonicalUrl("/administration/log-collection")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [ModalPage]
    internal sealed class ConfigureLogCollectionPage : OtterSimplePage
    {
        /// <summary>
        /// The page has no query-string arguments, so the URL is the canonical path alone.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureLogCollectionPage>();

        protected override void CreateChildControls()
        {
            // The result of this check picks between the warning panel with a Disable button and
            // the info panel with an Enable button.
            if (OtterConfig.Diagnostics.IsLoupeEnabled())
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new H2("Log Collection & Transmission is Enabled"),
                        new P("Otter is collecting and transmitting detailed diagnostic data to our servers.\n" +
                        "This data is intended to troubleshoot a specific problem and should not be enabled unless you\n" +
                        "'re actively working with our team on the issue."),
                        new I("This will automatically be disabled on " + WUtil.FormatUtcDateTime(OtterConfig.Diagnostics.LoupeEnabledUntil) + ".")
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink("Disable Now", () =>
                        {
                            // Clearing the expiry is the whole disable step. No disable call is
                            // made on Loupe here. The enable branch hands Loupe the IsLoupeEnabled
                            // check as a delegate, and that check reads this same setting.
                            OtterConfig.Diagnostics.LoupeEnabledUntil = null;
                            // This runs after the setting is written, so the heartbeat carries the
                            // new value rather than the old one.
                            OtterServiceMessenger.RunExecuter("Service Heartbeat", null); // trigger out-of-band heartbeat to service, awaiting reply
                            // Closing the modal comes last, after the change has been saved and
                            // sent on.
                            this.CloseModalWindow(true);
                        })
                        { Color = ButtonColor.Red },
                        new CloseModalButtonLink()
                    )
                );
            }
            else
            {
                this.MainContent.Add(
                    InfoBox.Info(
                        new H2("Log Collection & Transmission is Disabled"),
                        new P("Otter can collect and transmit detailed diagnostic data to our servers. This can help our engineers\n" +
                        "diagnose/troubleshoot a specific problem with your instance."),
                        new P("Although no secure data (keys, passwords, user-generated logs, etc) will be transmitted, some \n" +
                        "information that's readily displayed in the UI (server names, role names, etc) is included\n" +
                        "The data is mostly system load (memory, CPU, etc), performance metrics (web requests, database calls, etc),\n" +
                        "log messages, and error stack traces. "),
                        new P("Please do not enable this feature unless you're actively working with one of our support engineers.")
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink("Enable", () =>
                        {
                            // Collection expires thirty days after the click, measured in UTC. For
                            // example, enabling at 09:00 UTC stores 09:00 UTC thirty days later,
                            // which the warning panel then shows through FormatUtcDateTime.
                            OtterConfig.Diagnostics.LoupeEnabledUntil = DateTime.UtcNow.AddDays(30);
                            // Loupe is started in this web process only if it is not already
                            // running. The version comes from the assembly that holds OtterConfig.
                            // IsLoupeEnabled is passed as a method group, not as its current
                            // value, so it can be checked again later.
                            if (!Loupe.Enabled)
                                Loupe.Enable("Otter", "Otter WebApp", typeof(OtterConfig).Assembly.GetName().Version!, OtterConfig.Diagnostics.IsLoupeEnabled);

                            // As with disabling, the heartbeat runs after the expiry is saved.
                            OtterServiceMessenger.RunExecuter("Service Heartbeat", null); // trigger out-of-band heartbeat to service, awaiting reply
                            this.CloseModalWindow(true);
                        }),
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
