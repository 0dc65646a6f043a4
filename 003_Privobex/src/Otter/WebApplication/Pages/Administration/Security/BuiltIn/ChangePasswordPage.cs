/*
 * Lets a logged-in user of the built-in user directory change their own password in a modal page.
 * When another directory is active, or nobody is logged in, it shows only an error and a close
 * link. Otherwise it builds three password inputs, a hidden error box and a save button. On
 * postback the save handler checks the current password against the directory, then checks that
 * the two new entries match, and only then stores the new password, clears the cached user context
 * and closes the modal.
 */
using Privobex.Otter.Security.UserDirectories;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn
{
    [ModalPage]
    [PageTitle("Change Password")]
    [CanonicalUrl("/administration/security/built-in/change-password")]
    internal sealed class ChangePasswordPage : OtterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Builds the page URL with no query arguments, because the account changed is the one in
        /// the current web context.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangePasswordPage>();

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        protected override void CreateChildControls()
        {
            // The directory check runs before the login check, so a logged-out visitor on another
            // directory sees the directory message. Each early return leaves the modal holding
            // just the message and a close link.
            if (!WebSecurity.BuiltInActive)
            {
                AhControls.Add(
                    this.MainContent,
                    InfoBox.Error("You can only change your password from Otter when using the built in user directory."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            if (WebUserContext.IsAnonymous)
            {
                AhControls.Add(
                    this.MainContent,
                    InfoBox.Error("You are not currently logged in."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            var txtCurrentPassword = new AhPasswordInput
            {
                Required = true
            };
            var txtPassword = new AhPasswordInput
            {
                Required = true
            };

            var txtPassword2 = new AhPasswordInput
            {
                Required = true
            };

            var ctlError = new InfoBox(InfoBoxType.Error)
            {
                Visible = false
            };

            var btnSave = new PostBackButtonLink("Change Password", () =>
            {
                // Checks the current password by asking the directory for the user with this name
                // and password, where a null result means no match. The password inputs hold
                // protected values, so each goes through AH.Unprotect before it is compared or
                // stored.
                if (BuiltInDirectory.GetUser(WebUserContext.UserInfo.Name, AH.Unprotect(txtCurrentPassword.Password)) is null)
                {
                    // Shows the error box that was hidden when it was built. Returning here skips
                    // the save and leaves the modal open.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new LiteralHtml("The current password is incorrect."));
                    return;
                }
                
                // Compares the two unprotected new entries exactly, so a difference in case or
                // spacing is treated as a mismatch.
                if (AH.Unprotect(txtPassword.Password) != AH.Unprotect(txtPassword2.Password))
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new LiteralHtml("New passwords do not match."));
                    return;
                }

                BuiltInDirectory.SetPassword(WebUserContext.UserInfo.Name, AH.Unprotect(txtPassword.Password), false);
                // Clears the cached user information after the password is stored and before the
                // modal closes.
                WebUserContext.InvalidateCache();
                CloseModalWindow(true);
            });

            AhControls.Add(this.MainContent,
                ctlError,
                new SlimFormField("User:", WebUserContext.UserInfo.Name),
                new SlimFormField("Current password:", txtCurrentPassword),
                new SlimFormField("New password:", txtPassword),
                new SlimFormField("Confirm new password:", txtPassword2),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
