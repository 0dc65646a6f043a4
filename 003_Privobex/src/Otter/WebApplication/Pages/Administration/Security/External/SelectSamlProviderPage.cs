/*
 * Shows a modal listing the SAML setup pages to choose from, under a warning that this is an
 * advanced feature. Each pick item links to another page's BuildUrl, so selection is only
 * navigation and nothing is saved here. The re-enable item appears only when SAML sign-in is off
 * but an SSO endpoint is already stored.
 */
using Privobex.Otter.Licensing;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.External;

[CanonicalUrl("/administration/security/select-saml-provider")]
[PageTitle("Choose SAML Provider")]
[ModalPage]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class SelectSamlProviderPage : OtterSimplePage
{
    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<SelectSamlProviderPage>();

    protected override void CreateChildControls()
    {
        // Without enterprise features an extra sentence is spliced into the warning below; with
        // them an empty string adds nothing.
        var enterpriseLicenseMessage = LicensingInformation.HasEnterpriseFeatures 
            ? "" 
            : "It's also an Otter Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. ";

        this.MainContent.Add(
            InfoBox.Warning(
                $@"SAML & Single Sign-on is an advanced feature, and requires additional configuration outside of Otter. {enterpriseLicenseMessage}Learn more about how to use and configure this feature in our ",
                PrivobexDocsLink.Saml("SAML & Single Sign-on"),
                " documentation."
            )
        );

        // The first three items are always shown and point to the provider-specific and custom
        // configuration pages.
        var entityType = new PickList(
            new PickListItem(
                ConfigureSamlAzureAdAuthenticationPage.BuildUrl(),
                "Entra ID (Azure AD) SAML Provider",
                "Configure Otter to use Azure AD Single Sign-On."
            ),
            new PickListItem(
                ConfigureSamlPingIdAuthenticationPage.BuildUrl(),
                "PingID SAML Provider",
                "Configure Otter to use PingID Single Sign-On."
            ),
            new PickListItem(
                ConfigureSamlAuthenticationPage.BuildUrl(true),
                "Custom/Other SAML Provider",
                "Enable a custom SAML provider."
            ),
            new PickListItem(
                ToggleSamlAuthenticationPage.BuildUrl(),
                "Enable Existing SAML Provider",
                "Re-enable existing SAML provider."
            )
            {
                Visible = (!OtterConfig.Web.SAMLAuthenticationEnabled && !string.IsNullOrWhiteSpace(OtterConfig.Saml.SSOEndpoint))
            }
        );

        this.MainContent.Add(
            entityType, 
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
