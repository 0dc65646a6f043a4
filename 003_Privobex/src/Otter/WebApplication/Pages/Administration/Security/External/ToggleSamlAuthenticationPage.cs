/*
 * Shows a modal that switches SAML sign-in on or off, after two checks that pick which of three
 * contents to show. A blank SSO endpoint gives an error linking to provider selection. With no
 * BuiltInDirectory among the active user directories, an error appears and there is no toggle.
 * Otherwise an info or warning box and an Enable or Disable button reflect the current setting.
 * The button flips that setting, clears the security and config caches, and closes the modal.
 */
using System.Linq;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.External;

[CanonicalUrl("/administration/security/toggle-saml-authentication")]
[PageTitle("Enable Integrated Authentication")]
[ModalPage(Height = 250)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ToggleSamlAuthenticationPage : OtterSimplePage
{
    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ToggleSamlAuthenticationPage>();

    protected override void CreateChildControls()
    {
        // Tested before the directory check, so a missing provider is reported even when the
        // built-in directory is also absent.
        if (string.IsNullOrWhiteSpace(OtterConfig.Saml.SSOEndpoint))
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new H2("SAML Configuration Required"),
                    new P("Prior to enabling SAML authentication, you must configure a SAML authentication provider."),
                    new ActionButtonContainer(new ButtonLink(SelectSamlProviderPage.BuildUrl(), "Select SAML Provider"))
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
        else if (!WebSecurity.ActiveUserDirectories.Any(ud => ud is BuiltInDirectory))
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new H2("Built-In User Directory Required"),
                    new P("SAML authentication requires the use of the Built-In User Directory for tracking permissions for a user.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
        else
        {
            // Exactly one of these two boxes is visible: the info text while SAML is off, the
            // warning while it is on.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info, 
                    new P("Enabling SAML authentication allows users to login using a third party single sign-on provider.")
                ){
                    Visible = !OtterConfig.Web.SAMLAuthenticationEnabled
                },
                new InfoBox(
                    InfoBoxType.Warning, 
                    new P("Disabling SAML authentication will prevent users from logging in with a third party single sign-on provider.  User's will then need to login via Username/Password or Integrated windows Authentication.")
                ){
                    Visible = OtterConfig.Web.SAMLAuthenticationEnabled
                }
            );

            // The label and colour reflect the setting when the page renders, e.g. "Disable" in
            // red while SAML is enabled.
            var toggleButton = new PostBackButtonLink(
                OtterConfig.Web.SAMLAuthenticationEnabled ? "Disable" : "Enable",
                () =>
                {
                    // Negates whatever value is stored when the postback runs, then clears both
                    // caches before closing, so the new state takes effect on the next read.
                    OtterConfig.Web.SAMLAuthenticationEnabled = !OtterConfig.Web.SAMLAuthenticationEnabled;
                    WebSecurity.ClearCache();
                    OtterConfig.InvalidateCache();
                    this.CloseModalWindow(true);
                }
            )
            {
                Color = OtterConfig.Web.SAMLAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Blue, 
                Solid = true
            };

            this.MainContent.Add(
                new ActionButtonContainer(toggleButton, new CloseModalButtonLink())
            );
        }
    }
}
