/*
 * Walks an administrator through activating the license by hand after automatic activation fails.
 * The page shows the raw license key and the machine UID in read-only inputs to copy elsewhere,
 * plus a required text area for the activation code obtained there. On Save, the pasted code is
 * stored. If that succeeds, the caches are cleared and the modal closes with true. If storing
 * throws, the invalid-code error box is shown instead and the dialog stays open.
 */
using Privobex.Documentation;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using Privobex.Licensing;
using Privobex.Otter.Licensing;
using Privobex.Security;
using Privobex.Otter.Web.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Web;

namespace Privobex.Otter.WebApplication.Pages.Administration.Licensing
{
    /// <summary>
    /// Activates the license and reports on whether it was successful.
    /// </summary>
    [LicenseNotRequiredAttribute]
    [SecuredTaskRequiredAttribute(Privobex.Security.OtterSecuredTask.Admin_ConfigureOtter)]
    [PageTitle("Manual Activation Required")]
    [CanonicalUrl("/administration/licensing/manual-activation")]
    [ModalPage(MinimumWidth = 660, MinimumHeight = 500)]
    internal sealed class ManualActivationPage : OtterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManualActivationPage>();

        protected override void CreateChildControls()
        {
            // This area shares the licensingTextBox class with the two read-only inputs in steps 2
            // and 3.
            var txtActivationCode = new AhTextArea
            {                
                Required = true,
                Placeholder = "Paste activation code here.",
                Rows = 4,
                Class = "licensingTextBox"
            };

            // The box is built hidden, and only the Save handler's catch block reveals it. It
            // therefore appears only in the response to a failed save.
            var ctlInvalidCode = InfoBox.Error(
                new P("The activation code does not appear to be valid. If you are sure this is a valid code, please contact Privobex support.")
            );
            ctlInvalidCode.Visible = false;

            var b = new ButtonLinks.PostBackButtonLink { InnerText = "Save" };
            b.Click += () =>
            {
                try
                {
                    // The value is passed exactly as pasted, without trimming. Any exception here
                    // skips the cache clearing and the close, and jumps to the catch.
                    LicensingInformation.SetActivationCode(txtActivationCode.Value);
                    OtterConfig.InvalidateCache();
                    WebUserContext.InvalidateCache();
                    LicensingInformation.InvalidateCache();
                    this.CloseModalWindow(true, null, null);
                }
                catch
                {
                    // The dialog stays open with the pasted text, so the user can correct it and
                    // save again.
                    ctlInvalidCode.Visible = true;
                }
            };

            // The error box is added first, so after a failed save it sits above the instructions.
            // The key and the UID are written as raw HTML inputs, with their values passed through
            // HtmlAttributeEncode, so quotes or angle brackets in them stay inside the value
            // attribute. Clicking either input selects its whole text for copying.
            this.MainContent.Add(
                ctlInvalidCode,
                InfoBox.Info(
                    new P("There was a problem with automatic activation. Please follow the steps below to activate Otter manually.")
                ),
                new StyledTable(
                    new StyledTableRow(
                        new StyledTableCell(new B("Step 1")) { Width = 70 },
                        new StyledTableCell(
                            "Log in to ",
                            new A("portal.example") { Href = "https://portal.example/?utm_source=otter&utm_medium=product&utm_content=activation&utm_campaign=otter1", Target = "_blank" },
                            " and click the Manually Activate License Key button."
                        )
                    ),
                    new StyledTableRow(
                        new B("Step 2"),
                        new StyledTableCell(
                            new P("Paste this license key into the license key field:"),
                            new Div(
                                new LiteralHtml(string.Format("<input type=\"text\" class=\"licensingTextBox\" value=\"{0}\" readonly=\"readonly\" onclick=\"$(this).select();\" />", HttpUtility.HtmlAttributeEncode(LicensingInformation.Current.RawLicenseKey)))
                            )
                        )
                    ),
                    new StyledTableRow(
                        new B("Step 3"),
                        new StyledTableCell(
                            new P("Paste this machine UID into the machine UID field:"),
                            new Div(
                                new LiteralHtml(string.Format("<input type=\"text\" class=\"licensingTextBox\" value=\"{0}\" readonly=\"readonly\" onclick=\"$(this).select();\" />", HttpUtility.HtmlAttributeEncode(LicenseValidator.MachineUID)))
                            )
                        )
                    ),
                    new StyledTableRow(
                        new B("Step 4"),
                        new StyledTableCell(
                            new P("Click the Get Activation Code button and paste the resulting code here:"),
                            new Div(txtActivationCode)
                        )
                    ),
                    new StyledTableRow(
                        new B("Step 5"),
                        new StyledTableCell(
                            new P("Click the Save button to close this dialog.")
                        )
                    )
                ),
                new ActionButtonContainer(
                    b,
                    new ButtonLinks.CloseModalButtonLink()
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            // Adds the page's own stylesheet next to the page.
            this.IncludeClientResource(new StylesheetResource("~/Pages/Administration/Licensing/ManualActivationPage.cs.css"));
        }
    }
}
