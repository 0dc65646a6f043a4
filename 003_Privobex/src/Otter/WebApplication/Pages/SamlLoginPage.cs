/*
 * Serves an unauthenticated single sign-on page. Each render builds a fresh SAML authentication
 * request with a new ID, turns it into a link to the identity provider, and offers that link
 * behind a Sign In popup button. When a return URL is given, it is put in the web cache for five
 * minutes, keyed by the request ID. If the request cannot be built, the failure is logged and an
 * error box replaces the button. Without enterprise licensing the button still appears, beside a
 * warning.
 */
using Privobex.Diagnostics;
using Privobex.Otter.Licensing;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages;

[CanonicalUrl("/saml-login")]
[PageTitle("Single Sign-on Login")]
[AuthenticationNotRequired]
internal sealed class SamlLoginPage : OtterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Builds this page's URL, carrying the given value as the optional ReturnUrl query argument.
    /// </summary>
    public static string BuildUrl(string? returnUrl = null)
    {
        return HttpArgumentProvider.BuildUrl<SamlLoginPage>(
            Arg(nameof(ReturnUrl), returnUrl)
        );
    }

    /// <summary>
    /// Left empty so that every visitor passes the privilege check, signed in or not, in line with
    /// AuthenticationNotRequired.
    /// </summary>
    public void ValidatePrivileges()
    {
    }

    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }

    protected override void CreateChildControls()
    {
        string? url = null;
        string? errorMessage = null;
        try
        {
            // A new GUID-based ID per render links this request to its cached return URL. The same
            // string is embedded in the request and used as the cache key.
            string id ="ID-" + Guid.NewGuid().ToString();
            string authnRequest = SAML.CreateBase64AuthnRequest(id);
            url = SAML.CreateAuthnRequestUrl(authnRequest, "token");

            // Stored only when a return URL was supplied. The entry expires five minutes after
            // this point in UTC.
            if (ReturnUrl is not null)
                this.Context.Cache.Add(id, ReturnUrl, DateTime.UtcNow.AddMinutes(5));
        }
        catch (Exception ex)
        {
            // If building the request throws, url stays null and the error box below is chosen.
            // The exception message is both logged and shown on the page.
            errorMessage = ex.Message;
            LogSink.LogError(this, ex);
        }

        Div logo = new Div(
            new Img
            {
                Src = "/Resources/Images/Layout/logo.png",
                Alt = "otter"
            }
        ) { Class = "logo" };

        Div main = new Div(logo) { Class = "login-form" };

        // A null or empty url means the request could not be built, so no Sign In button is
        // offered.
        if (string.IsNullOrEmpty(url))
        {
            main.Controls.Add(
                new InfoBox(
                    InfoBoxType.Error,
                    new P("There was an error generating a \"AuthnRequest\" URL: " + errorMessage),
                    new P("This usually happens when the SAML configuration is incorrect. You will be unable to login with SAML until this is resolved, or until an administrator resets the directory configuration. See the ", PrivobexDocsLink.Saml("SAML & Single Sign-on"), " documentation to learn more.")
                )
            );
        }
        else
        {
            // Both branches render the same popup button pointing at the provider URL. The license
            // flag only swaps the informational box for a warning.
            if (LicensingInformation.HasEnterpriseFeatures)
            {
                main.Controls.Add(
                    new InfoBox(InfoBoxType.Info, "Authentication for this instance of Otter is handled by a third-party identity provider. Use the Sign In button below to begin the authentication process."),
                    new ActionButtonContainer(
                        new PopupButtonLink
                        {
                            InnerText = "Sign In...",
                            Href = url
                        }
                    )
                );
            }
            else
            {
                main.Controls.Add(new InfoBox(InfoBoxType.Warning, "Although SAML & Single Sign-on is enabled, this feature requires a Otter Enterprise license. You can try out the ", "process by using the Sign In button below, but when the process completes, you'll still be on this page. "));
                main.Controls.Add(
                    new ActionButtonContainer(
                        new PopupButtonLink
                        {
                            InnerText = "Sign In...",
                            Href = url
                        }
                    )
                );
            }
        }

        this.MainContent.Add(
            new ContentContainer(
                new Div(main){ Class = "log-in-page" }
            )
        );
    }
}
