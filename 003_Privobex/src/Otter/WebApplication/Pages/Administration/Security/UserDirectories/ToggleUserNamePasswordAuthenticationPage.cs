/*
 * Renders a modal admin page that enables or disables username/password login with one button. The
 * page shows one of two notices, chosen by the current setting, next to a toggle whose label and
 * color come from that same setting.
 */
#nullable disable
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;

[PageTitle("Toggle Username/Password Authentication")]
[ModalPage(MinimumHeight = 250)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[CanonicalUrl("/administration/security/toggle-username-password-authentication")]
internal sealed class ToggleUserNamePasswordAuthenticationPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleUserNamePasswordAuthenticationPage>();

    protected override void CreateChildControls()
    {
        // The setting is read again at click time and its inverse is written, so the click flips
        // the value current then, not the one used for the label.
        var btnToggle = new PostBackButtonLink(OtterConfig.Web.UsernamePasswordAuthenticationEnabled ? "Disable" : "Enable", () =>
        {
            OtterConfig.Web.UsernamePasswordAuthenticationEnabled = !OtterConfig.Web.UsernamePasswordAuthenticationEnabled;

            // Security and configuration caches are cleared right after the write, and the modal
            // then closes with true; this page does no sign-out or process restart.
            WebSecurity.ClearCache();
            OtterConfig.InvalidateCache();

            this.CloseModalWindow(true);
        })
        {
            Color = OtterConfig.Web.UsernamePasswordAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Green,
            Solid = true
        };

        // Only one box is visible: the Info box when the feature is off, the Warning box when it
        // is on.
        this.MainContent.Add(
            new InfoBox(InfoBoxType.Info, new P("Enabling Username/Password authentication allows users to login with their username and password.")) { Visible = !OtterConfig.Web.UsernamePasswordAuthenticationEnabled },
            new InfoBox(InfoBoxType.Warning, new P("Disabling Username/Password authentication will prevent users from logging in with a username and password, and they will only be able to login with Integrated Windows Authentication or SAML.")) { Visible = OtterConfig.Web.UsernamePasswordAuthenticationEnabled },
            new ActionButtonContainer(
                btnToggle,
                new CloseModalButtonLink()
            )
        );
    }
}
