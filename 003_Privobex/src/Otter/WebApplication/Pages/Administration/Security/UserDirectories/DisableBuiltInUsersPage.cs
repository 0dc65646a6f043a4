/*
 * Renders a modal page that turns off sign-on through the built-in user directory, after checking
 * that another configured directory can sign in a user with the configure task. A Free license, or
 * a setup with only the built-in directory, gets a warning and a close button instead of the form.
 * Otherwise the submit handler validates the entered credentials against each active directory in
 * turn. It grants the "Administer" role when the user lacks the configure task and checks the task
 * again. It then disables the built-in directory, clears the security cache and signs the browser
 * in as the validated user.
 */
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;

[CanonicalUrl("/administration/security/disable-builtin-users")]
[PageTitle("Disable Built-in User Sign-On")]
[ModalPage]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class DisableBuiltInUsersPage : OtterSimplePage
{
    protected override void CreateChildControls()
    {
        // The license check runs first, so a Free license sees this warning even when only
        // built-in sign-on is in use.
        if (LicensingInformation.Current.LicenseKey.LicenseType == OtterLicenseType.Free)
        {
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Otter Free does not support disabling Built-in User Sign-on."),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                )
            );
            return;
        }

        // Without another directory, no account would be left to sign in with after the switch.
        if (WebSecurity.UsingOnlyBuiltIn)
        {
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("You must first enable another user directory before disabling Built-in Sign-on."),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                )
            );
            return;
        }

        var txtUserName = new AhTextInput
        {
            Required = true,
            Placeholder = "a username in one of the configured directories"
        };
        var txtPassword = new AhPasswordInput
        {
            Placeholder = "a password for one of the configured directories"
        };

        // Hidden until the submit handler hits a failure, which makes it visible and appends its
        // message.
        var ctlErrorBox = new InfoBox(InfoBoxType.Error)
        {
            Visible = false
        };

        var btnSubmit = new PostBackButtonLink(
            "Disable Built-in User Sign-on",
            async () =>
            {

                IUserDirectoryUser? validUser = null;

                // Directories are tried in enumeration order, and the loop stops at the first one
                // that returns a user. A name that exists in two directories is therefore
                // validated only against the earlier one.
                foreach (var directory in WebSecurity.ActiveUserDirectories)
                {
                    if ((validUser = await directory.TryGetAndValidateUserAsync(txtUserName.Value, txtPassword.Password.Unprotect())) != null)
                        break;
                }

                if (validUser == null)
                {
                    ctlErrorBox.Visible = true;
                    ctlErrorBox.Controls.Add(new LiteralHtml("Invalid credentials. The user name or password is incorrect.", false));
                    return;
                }

                // The role is found by name, ignoring case. If no role is named "Administer",
                // nothing is granted and the check below fails.
                if (!new TaskChecker().CanPerformTask(validUser, OtterSecuredTask.Admin_ConfigureOtter))
                {
                    var adminRole = DB.Security_GetRoles().FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                    if (adminRole != null)
                    {
                        DB.Security_AddPrivilege(null, validUser.Name, "U", adminRole.Role_Id, null, "G");
                    }
                }

                // This check repeats after the grant attempt, so the built-in directory is
                // disabled only when the validated user holds the configure task.
                if (!new TaskChecker().CanPerformTask(validUser, OtterSecuredTask.Admin_ConfigureOtter))
                {
                    ctlErrorBox.Visible = true;
                    ctlErrorBox.Controls.Add(
                        new P($"User {validUser.Name} does not have permission to perform the {OtterSecuredTask.Admin_ConfigureOtter} task attribute, and the \"Administer\" task could not be automatically assigned."),
                        new P(
                            "Before disabling Built-in User Sign-on, you'll need ",
                            new A(TasksPage.BuildUrl(), "assign privileges") { Target = "_top" },
                            "."
                        )
                    );
                    return;
                }

                // The security cache is cleared after the database change so later requests see
                // the new directory state. The auth cookie then moves this browser's session to
                // the validated directory user.
                DB.UserDirectories_SetEnabled(WebSecurity.BuiltInDirectoryId, YNIndicator.No);
                WebSecurity.ClearCache();
                AhAuthentication.SetAuthCookie(validUser.Name, false);

                // Closes the modal and points the opener at the user directory management page.
                this.CloseModalWindow(ManageUserDirectoriesPage.BuildUrl());
            }
        );

        this.MainContent.Add(
            InfoBox.Warning(
                new P("After disabling Built-in User Sign-on , users will no longer be able to sign in using the usernames/passwords configured in Otter. ", "To make sure the switch works, log-in using a different username/password now."),
                new P("Note that \"Administer\" privilege will automatically be applied to the account, but you can change it later on the ", new A(TasksPage.BuildUrl(), "assign privileges") { Target = "_top" }, " page.")
            ),
            ctlErrorBox,
            new SlimFormField(
                "User name:",
                txtUserName
            ),
            new SlimFormField(
                "Password:",
                txtPassword
            ),
            new ActionButtonContainer(
                btnSubmit,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Builds this page's URL from its type through the shared HTTP argument provider.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<DisableBuiltInUsersPage>();
}
