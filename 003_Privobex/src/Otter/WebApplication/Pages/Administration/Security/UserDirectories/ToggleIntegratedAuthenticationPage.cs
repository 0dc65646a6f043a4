/*
 * Renders a modal admin page that turns Windows Integrated Authentication on or off, and before
 * enabling it checks whether the browser's current Windows logon could still administer the
 * server. Rendering takes one of three paths. On Linux it shows only an error and a close button.
 * When the feature is off, it parses the logon user and warns if no matching directory user
 * exists, or if that user lacks the configure task; in that case it offers a button to grant the
 * Administer role. When the feature is on, it warns that users will need another login method. The
 * toggle button then flips the setting, signs out and restarts the process.
 */
#nullable disable
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;

[PageTitle("Toggle Integrated Authentication")]
[ModalPage(MinimumHeight = 325)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[CanonicalUrl("/administration/security/toggle-integrated-authentication")]
internal sealed class ToggleIntegratedAuthenticationPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleIntegratedAuthenticationPage>();

    protected override void CreateChildControls()
    {
        // Returning here means no toggle button is ever built, so on Linux the setting cannot be
        // changed from this page.
        if (OperatingSystem.IsLinux())
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new H2("Windows Server Hosting is Required"),
                    new P("Windows Integrated Authentication allows users to log in to Otter without needing to enter a username or password by automatically transmitting and verifying their workstation credentials through an Active Directory. Microsoft only supports this on Windows-based networks.")
                    ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
            return;
        }

        // The name is null when the item is absent; both the parse call and GetDomainAlias receive
        // it unchanged.
        var logonUser = this.Context.Items["ORIGINAL_LOGON_USER"]?.ToString();

        // The checks below run only before enabling, and they warn when the logon in use would not
        // reach an administrator account through the feature.
        if (!OtterConfig.Web.IntegratedAuthenticationEnabled)
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new H2("Microsoft is Discontinuing Windows Integrated Authentication"),
                    new P("Windows Integrated Authentication was a technology that allowed users to log in to BuildMaster without needing to enter a username or password by automatically \ntransmitting and verifying their workstation credentials through an Active Directory."),
                    new P($"We do not recommend using this feature in new environments or architectures. See our,",
                        PrivobexDocsLink.IntegratedWindowsAuthentication("Integrated Windows Authentication"),
                        @" documentation to learn more."
                    )
                )
            );

            IUserDirectoryUser parsedLogon = null;
            try
            {
                parsedLogon = WebSecurity.TryParseLogonUser(logonUser);
            }
            catch (Exception)
            {
                // this will throw if the domains aren't correct, but that's okay because we'll show a warning for it anyway
            }

            // A null here covers both a parse that returned no user and a parse that threw.
            if (parsedLogon == null)
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new H2("User Not Found"),
                        new P(
                            "Your browser was able to successfully authenticate with the server as ",
                            new B(logonUser),
                            ", but Otter can't find a user with that name. If you've already connected a domain, then this ",
                            "most likely means that Otter is unable to automatically determine which domain the alias ",
                            new B(GetDomainAlias(logonUser)),
                            " is referring to. To work-around this, you can set ",
                            PrivobexDocsLink.AdvancedLdap("NETBIOS alias mapping in your Active Directory configuration"),
                            "."
                        ),
                        new P(
                            "You can still enable this feature, but you won't be able to login with Windows Integrated Authentication."
                        )
                    )
                );
            }
            else if (!new TaskChecker().CanPerformTask(parsedLogon, OtterSecuredTask.Admin_ConfigureOtter, null))
            {
                // The user exists but fails the same task check this page requires, so the warning
                // offers a postback that grants the Administer role to that user.
                this.MainContent.Add(
                    InfoBox.Warning(
                        new H2("User Not an Administrator"),
                        new P(
                            "Your browser was able to successfully authenticate with the server as ",
                            new B(logonUser),
                            ", and Otter could user with that name. However, that user is not a Otter administrator. This may caused you to get locked out."
                        ),
                        new ActionButtonContainer(
                            new PostBackButtonLink("Add \"Administer\" Permission", () =>
                            {
                                // The role is matched by name, ignoring case; if no role has that
                                // name, the callback shows an error and grants nothing.
                                var adminTask = DB.Security_GetRoles(null).FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                                if (adminTask == null)
                                {
                                    this.MainContent.Add(InfoBox.Error("The \"Administer\" task could not be found."));
                                    return;
                                }

                                DB.Security_AddPrivilege(null, parsedLogon.Name, "U", adminTask.Role_Id, null, "G");

                                // A fresh TaskChecker re-evaluates the user after the grant; if
                                // the check still fails an error is shown, otherwise the callback
                                // adds nothing to the page.
                                var checker = new TaskChecker();
                                if (!checker.CanPerformTask(parsedLogon, OtterSecuredTask.Admin_ConfigureOtter, null))
                                {
                                    this.MainContent.Add(InfoBox.Error("User cannot perform Admin_ConfigureOtter despite having \"Administer\" task."));
                                    return;
                                }
                            })
                        )
                    )
                );
            }
            else
            {
                this.MainContent.Add(
                    InfoBox.Info(
                        new P("Windows Integrated Authentication allows users to log in to Otter without needing to enter a username or password by automatically transmitting and verifying their workstation credentials through an Active Directory. "),
                        new P(
                            "Your browser was able to successfully authenticate with the server as ",
                            new B(logonUser),
                            ", and Otter was able to verify that user is an administrator."
                        )
                    )
                );
            }
        }
        else
        {
            this.MainContent.Add(InfoBox.Warning(new P("Disabling Windows Integrated Authentication will require users to login to Otter using Username/Password or SAML authentication.")));
        }


        // The label and color are fixed at render time from the current setting: enabled gives a
        // red Disable, disabled a green Enable. The callback reads the setting again when clicked
        // and flips whatever value it holds then.
        var btnToggle = new PostBackButtonLink(OtterConfig.Web.IntegratedAuthenticationEnabled ? "Disable" : "Enable", async () =>
        {
            OtterConfig.Web.IntegratedAuthenticationEnabled = !OtterConfig.Web.IntegratedAuthenticationEnabled;

            // The sign-out and restart happen after the setting is written; after the delay the
            // modal closes and navigates to the user directories page.
            AhAuthentication.SignOut();

            RestartMan.RestartProcess();

            await Task.Delay(1000); // so restart is called

            this.CloseModalWindow(ManageUserDirectoriesPage.BuildUrl());
        })
        {
            Color = OtterConfig.Web.IntegratedAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Green,
            Solid = true
        };

        this.MainContent.Add(
            new ActionButtonContainer(
                btnToggle,
                new CloseModalButtonLink()
            )
        );
    }

    private static string GetDomainAlias(string logonUser)
    {
        if (string.IsNullOrEmpty(logonUser))
            return string.Empty;

        int index = logonUser.IndexOf('\\');

        return index > 0 ? logonUser[..index] : string.Empty;
    }
}
