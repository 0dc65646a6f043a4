/*
 * Requests a free or a 30-day trial license key from the licensing service, using the email, name
 * and edition entered, and installs the key. The page opens even without a valid license but needs
 * the admin configuration permission. On success, the key is saved only when it differs from the
 * current one, the web user cache is invalidated, and the modal closes. Any failure, including an
 * unrecognized edition value, is logged and shown only as a generic warning.
 */
using System;
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Licensing;

[LicenseNotRequired]
[PageTitle("Request a License Key")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[CanonicalUrl("/administration/licensing/request-license-key")]
internal sealed class RequestLicenseKeyPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RequestLicenseKeyPage>();

    protected override void CreateChildControls()
    {
        // Hidden until the request handler catches an exception; the user sees this fixed text,
        // while the exception details go only to the log.
        var errorInfo = new InfoBox(
            InfoBoxType.Warning,
            new P(
                "Unable to request a license key with the information provided.  Please verify your information is correct or request a key from ",
                new A("my.privobex.com")
                {
                    Href = "https://my.privobex.com/?utm_source=otter&utm_medium=product&utm_campaign=otter3",
                    Target = "_blank"
                },
                "."
            )
        ) { Visible = false };

        var txtEmail = new AhTextInput { Required = true };

        var txtFullName = new AhTextInput { Required = true };

        // Option values are enum names, so Enum.TryParse maps them back; for example "Trial"
        // parses to OtterLicenseType.Trial.
        var ddlEdition = new SelectList(
            new SelectListItem("Otter Free", OtterLicenseType.Free.ToString()),
            new SelectListItem("Otter Enterprise (30 Day Trial)", OtterLicenseType.Trial.ToString())
        );

        var btnRequest = new PostBackButtonLink
        {
            InnerText = "Request a License Key",
            ClickAsync = async () =>
            {
                try
                {
                    // An unexpected posted value throws here, and the catch below handles it the
                    // same way as a failed request.
                    if (!Enum.TryParse(ddlEdition.SelectedValue, out OtterLicenseType licenseType))
                        throw new InvalidOperationException("Unknown License type");

                    // Request the trial license key
                    var newKey = await LicensingInformation.RequestTrialKeyAsync(txtEmail.Value?.Trim(), txtFullName.Value?.Trim(), licenseType);

                    // update the license key if needed
                    if (newKey != OtterConfig.Licensing.Key)
                    {
                        // When the returned key matches the stored one, no setting is written and
                        // the cache is left as it is.
                        OtterConfig.Licensing.SetKey(newKey);
                        WebUserContext.InvalidateCache();
                    }

                    // Close the window
                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    // Logs the message together with the full exception text under the "Licensing"
                    // category before the warning is shown.
                    Logger.Log(MessageLevel.Error, ex.Message, "Licensing", ex.ToString());
                    errorInfo.Visible = true;
                }
            }
        };

        this.MainContent.AhControls(
            new InfoBox(
                InfoBoxType.Info,
                new P(
                    "This will request a new Otter Free or Enterprise (30 Day Trial) key to be used in Otter immediately.  You can also request a key from ",
                    new A("my.privobex.com")
                    {
                        Href = "https://my.privobex.com/?utm_source=otter&utm_medium=product&utm_campaign=otter3",
                        Target = "_blank"
                    },
                    "."
                ) { IsIdRequired = false },
                new P(
                    "If you already have a license key, you can ",
                    new A("enter a new license key here") { Href = ChangeLicenseKeyPage.BuildUrl() },
                    "."
                ) { IsIdRequired = false }
            ),
            errorInfo,
            new SlimFormField("Email Address:", txtEmail),
            new SlimFormField("Full Name:", txtFullName),
            new SlimFormField("License:", ddlEdition),
            new ActionButtonContainer(
                btnRequest,
                new CloseModalButtonLink()
            )
        );
    }
}
