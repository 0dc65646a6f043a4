/*
 * Renders the licensing summary page. CreateChildControls clears the configuration, user context
 * and licensing caches, then reads the current licensing information once and lists the licensable
 * properties. It builds an error box that shows only when some property is non-compliant. Below
 * that come rows for the key, its status, the license type, each property, expiration, the
 * activation code and the activation status. Links open ChangeLicenseKeyPage and AutoActivatePage
 * as modals. GetLicenseType turns the key's license type into a display label.
 */
using System.Linq;
using Privobex.Documentation;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Otter.Web.Security;
using Privobex.Otter.Licensing;
using Privobex.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Licensing
{
    [LicenseNotRequiredAttribute]
    [SecuredTaskRequiredAttribute(Privobex.Security.OtterSecuredTask.Admin_ConfigureOtter)]
    [PageTitle("Licensing Overview")]
    [CanonicalUrl("/administration/licensing")]
    internal sealed class LicensingOverviewPage : OtterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<LicensingOverviewPage>();
        
        protected override void CreateChildControls()
        {
            OtterConfig.InvalidateCache();
            WebUserContext.InvalidateCache();
            LicensingInformation.InvalidateCache();

            // This is read after the caches are cleared, so the snapshot reflects the latest
            // stored key and activation code. Every row below uses this one snapshot.
            var licensingInfo = LicensingInformation.Current;
            // The default text stays when there is no key or the key has no expiry date. Otherwise
            // the date is formatted with ToShortDateString.
            var expirationDate = "never expires";
            if (licensingInfo.LicenseKey?.ExpiresDate != null)
                expirationDate = licensingInfo.LicenseKey.ExpiresDate.Value.ToShortDateString();

            // The list is built once because it is read twice: by the error box's Any check and by
            // the per-property rows.
            var licensableProperties = LicensingInformation.EnumerateLicensableProperties()
                .ToList()
                .AsReadOnly();

            // License status is green only when the key is both valid and unexpired. A
            // non-compliant property shows as solid red, and a compliant one as outlined green.
            // Activation status is green for a valid code, a warning inside the grace period, and
            // red otherwise. The [activate] link shows only when the code is not valid but the key
            // is valid and unexpired. It reloads this page when its modal closes, so the new state
            // appears.
            this.MainContent.Add(
                new OtterAdminBanner(
                    this.Title
                ),
                new ContentContainer(
                    new InfoBox(
                        new P("One or more license key restrictions are invalid for the current license, see the properties below for more information.")
                    ) 
                    { 
                        BoxType = InfoBoxType.Error,
                        Visible =  licensableProperties.Any(p => !p.Compliant)
                    },
                    new BorderBox(
                        new SlimFormField("License key:", AH.CoalesceString(OtterConfig.Licensing.Key, "none"), " ", new ModalHyperLink(ChangeLicenseKeyPage.BuildUrl(), "[change]")),
                        new SlimFormField(
                            "License status:",
                            new InfoBlock(licensingInfo.LicenseKeyStatusDescription)
                            {
                                Solid = false,
                                BlockType = licensingInfo.IsLicenseKeyValid && !licensingInfo.IsLicenseKeyExpired ? InfoBlockType.Success : InfoBlockType.Error,
                            }
                        ),
                        new SlimFormField("License type:", GetLicenseType(licensingInfo.LicenseKey)) { Visible = licensingInfo.LicenseKey != null },
                        from p in licensableProperties
                        select new SlimFormField("Licensed " + p.Name + ":", new InfoBlock(p.Description)
                        { 
                            BlockType = p.Compliant ? InfoBlockType.Success : InfoBlockType.Error,
                            Solid = !p.Compliant
                        }),
                        new SlimFormField("Expiration:", expirationDate) { Visible = licensingInfo.LicenseKey != null },
                        new SlimFormField("Activation code:", new AhTextArea { ReadOnly = true, Value = licensingInfo.ActivationCode, Rows = 5 })
                        {
                            // A whitespace-only code hides the row, just as a null or empty one
                            // does.
                            Visible = !string.IsNullOrWhiteSpace(licensingInfo.ActivationCode)
                        },
                        new SlimFormField(
                            "Activation status:",
                            new InfoBlock(licensingInfo.ActivationCodeStatusDescription)
                            {
                                Solid = false,
                                BlockType = licensingInfo.IsActivationCodeValid ? InfoBlockType.Success : licensingInfo.InActivationGracePeriod ? InfoBlockType.Warning : InfoBlockType.Error
                            },
                            new InlineButtonContainer(
                                " ",
                                new ModalHyperLink(AutoActivatePage.BuildUrl(), "[activate]") { RefreshOnClose = true }
                            ) { Small = true, Visible = !licensingInfo.IsActivationCodeValid && licensingInfo.IsLicenseKeyValid && !licensingInfo.IsLicenseKeyExpired}
                        )
                    )
                )
            );
        }

        /// <summary>
        /// A null key gives "-". A full license shows "Basic" or "Enterprise" depending on
        /// IsBasicEdition, trial and free keys show their own labels, and any other type value
        /// falls past the switch to "Unknown".
        /// </summary>
        private string GetLicenseType(OtterLicenseKey key)
        {
            if (key == null) 
                return "-";

            switch (key.LicenseType)
            {
                case OtterLicenseType.Full:
                    return key.IsBasicEdition ? "Basic" : "Enterprise";
                case OtterLicenseType.Trial:
                    return "Trial";
                case OtterLicenseType.Free:
                    return "Free";
            }

            return "Unknown";
        }
    }
}
