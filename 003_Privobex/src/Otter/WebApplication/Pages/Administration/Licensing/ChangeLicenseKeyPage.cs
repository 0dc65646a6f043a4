/*
 * Lets an administrator edit the license key in a modal. The text input starts with the stored
 * key. On Save, the trimmed input is compared with the stored key. Only if they differ is the new
 * key saved and the web user context cache cleared. The modal then closes in either case.
 */
using Privobex.Documentation;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Otter.Web.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Licensing
{
    /// <summary>
    /// Allows the use to change their license key.
    /// </summary>
    [LicenseNotRequiredAttribute]
    [SecuredTaskRequiredAttribute(Privobex.Security.OtterSecuredTask.Admin_ConfigureOtter)]
    [PageTitle("Change License Key")]
    [CanonicalUrl("/administration/licensing/change-license-key")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    internal sealed class ChangeLicenseKeyPage : OtterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangeLicenseKeyPage>();

        protected override void CreateChildControls()
        {
            // The field is required and capped at 200 characters. It is prefilled, so saving
            // without edits writes nothing.
            var txtLicenseKey = new AhTextInput
            {
                Value = OtterConfig.Licensing.Key,
                Required = true,                
                MaxLength = 200
            };
            var b = new ButtonLinks.PostBackButtonLink { InnerText = "Save" };
            b.Click += () =>
            {
                // Because of trimming, " ABC " and a stored "ABC" count as equal, so surrounding
                // spaces alone never cause a save.
                var licenseKey = txtLicenseKey.Value.Trim();

                // Skipping an unchanged key avoids both the write and the cache clear.
                if (licenseKey != OtterConfig.Licensing.Key)
                {
                    OtterConfig.Licensing.SetKey(licenseKey);
                    WebUserContext.InvalidateCache();
                }

                // Closes with true whether or not the key changed.
                this.CloseModalWindow(true, null, null);
            };

            this.MainContent.Add(
                InfoBox.Info(
                    new P()
                    {
                        "Setting an incorrect or invalid license key will immediately deactivate most functionality within Otter. You can access your current license keys or request a new one at ",
                        new A("portal.example") { Href = "https://portal.example/?utm_source=otter&utm_medium=product&utm_content=license&utm_campaign=otter1", Target = "_blank" },
                        "."
                    }
                ),
                new SlimFormField("License key:", txtLicenseKey),
                new ActionButtonContainer(
                    b,
                    new ButtonLinks.CloseModalButtonLink()
                )
            );
        }
    }
}
