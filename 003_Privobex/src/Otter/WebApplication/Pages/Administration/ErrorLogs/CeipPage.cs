/*
 * Admin page for viewing and changing the CEIP enrollment setting, stored as an integer in
 * OtterConfig.Diagnostics.CeipEnabled. A drop-down offers three values (0, -1, 1), preselected
 * from the stored value. The save button writes the new value and redirects back to this page.
 * CreateInfoBox builds a message whose wording and box type follow the current value. The page
 * sits among tabs it shares with the log and index status pages.
 */
using System;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs
{
    [PageTitle("Customer Experience & Improvement Program")]
    [CanonicalUrl("/administration/ceip")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class CeipPage : OtterSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CeipPage>();

        protected override void CreateChildControls()
        {
            // Each option's value is the integer stored in config: 0 means disabled with the
            // homepage notice, -1 means disabled without the notice, and 1 means enabled.
            var ddlCeip = new SelectList(
                new SelectListItem("Disabled (show opt-in notification on homepage)", "0"),
                new SelectListItem("Disabled (hide opt-in notification, no data collected)", "-1"),
                new SelectListItem("Enabled (data collected)", "1")
            );
            // Preselects the option whose value text matches the stored integer, so a stored 1
            // selects the "Enabled" option.
            ddlCeip.SelectedValue = OtterConfig.Diagnostics.CeipEnabled.ToString();
            var updateButton = new PostBackButtonLink("Save CEIP Enrollment Setting", () =>
            {
                // The selected value always comes from this list, so it is one of "0", "-1" or "1"
                // and parses to that integer.
                int selectedValue = int.Parse(ddlCeip.SelectedValue);
                OtterConfig.Diagnostics.CeipEnabled = selectedValue;
                // Redirecting back here rebuilds the page, so the info box and selection reflect
                // the value just saved.
                this.RedirectAndCompleteRequest(BuildUrl());
            });

            this.MainContent.Add(
                new OtterAdminBanner("Customer Experience & Improvement"),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Log Messages", DiagnosticCenterPage.BuildUrl()),
                        new Tab("Customer Experience & Improvement", BuildUrl(), true),
                        new Tab("SQL Index Status", IndexStatusPage.BuildUrl())
                    ),
                    CreateInfoBox(),
                    new SlimFormField("CEIP enrollment:", ddlCeip),
                    new ActionButtonContainer(updateButton)
                )
            );
        }

        /// <summary>
        /// Builds a link to the CEIP overview that opens in a new window or tab. The visible text
        /// defaults to the program name, and a caller can pass other text, such as the bare URL.
        /// </summary>
        private static A buildLink(string text = "Customer Experience Improvement Program (CEIP)")
        {
            return
                new A("https://docs.example/support/documentation/various/ceip/overview?utm_source=otter&utm_medium=product&utm_campaign=otter22", text)
                {
                    Target = "_blank"
                };
        }

        /// <summary>
        /// Chooses the box type and first sentence from CeipEnabled. A value of 1 gives an OK box
        /// saying the installation is enrolled. A value of -1 gives a Warning box saying it is not
        /// enrolled. Any other value, including 0, gives a General box that also says a message
        /// will appear on the home page.
        /// </summary>
        private static InfoBox CreateInfoBox()
        {
            // Assigned in every branch below; the default only gives the variable a value at its
            // declaration.
            var boxType = default(InfoBoxType);
            object[] message;
            if (OtterConfig.Diagnostics.CeipEnabled == 1)
            {
                boxType = InfoBoxType.OK;
                message = new object[] { "This installation of ", SDK.ProductName, " is enrolled in the ", buildLink(), "." };
            }
            else if (OtterConfig.Diagnostics.CeipEnabled == -1)
            {
                boxType = InfoBoxType.Warning;
                message = new object[] { "This installation of ", SDK.ProductName, " is ", new B("not"), " enrolled in the ", buildLink(), ".", };
            }
            else
            {
                boxType = InfoBoxType.General;
                message = new object[] { "This installation of ", SDK.ProductName, " is ", new B("not"), " enrolled in the ", buildLink(), ", and a message will be shown on the ", SDK.ProductName, " home page." };
            }

            // The message array is wrapped in a paragraph, followed by the documentation link and
            // a reminder that a restart is needed before a change takes effect.
            return new InfoBox(
                new P(message, " You can change this setting below."),
                new P("For more information on what data is collected, how it is handled, and other frequently asked questions, visit the documentation on the Privobex website: ", buildLink("https://docs.example/support/documentation/various/ceip/overview")),
                new P(new B("Note: "), "If this setting is changed, the web site and Windows service must be restarted in order to take effect.")
            )
            {
                BoxType = boxType
            };
        }
    }
}
