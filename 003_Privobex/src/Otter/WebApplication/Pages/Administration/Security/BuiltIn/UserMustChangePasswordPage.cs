/*
 * Shows a modal that requires a user to choose a new password before continuing. The page carries
 * no secured-task attribute, and its ValidatePrivileges has an empty body. On Set Password, the
 * two required password inputs are compared. A mismatch reveals an error box with a message. A
 * match closes the modal and hands the new password back to the opener as the result object.
 */
using Privobex.Documentation;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using Privobex.Extensibility;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn
{
    [PageTitle("Change Password")]
    [CanonicalUrl("/administration/security/built-in/change-password-login")]
    [ModalPage(Width = 640, Height = 384)]
    internal sealed class UserMustChangePasswordPage : OtterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UserMustChangePasswordPage>();

        /// <summary>
        /// The empty body means this page runs no privilege check of its own.
        /// </summary>
        public void ValidatePrivileges()
        {
        }

        protected override void CreateChildControls()
        {
            var txtPassword1 = new AhPasswordInput { Required = true };
            var txtPassword2 = new AhPasswordInput { Required = true };
            
            // The box starts hidden and empty, and the click handler fills and shows it only on a
            // mismatch.
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
            var b = new ButtonLinks.PostBackButtonLink
            {
                InnerText = "Set Password",
                Click = () =>
                {
                    // Both inputs are unprotected to plain strings before the comparison, so the
                    // check compares the typed text itself.
                    if (AH.Unprotect(txtPassword1.Password) != AH.Unprotect(txtPassword2.Password))
                    {
                        ctlError.Visible = true;
                        ctlError.Controls.Add(new LiteralHtml("New passwords do not match."));
                    }
                    else
                    {
                        // The password goes back as plain text inside the close result. What
                        // happens to it is up to the code that opened this modal.
                        this.CloseModalWindow(true, null, new { password = AH.Unprotect(txtPassword1.Password) });
                    }
                }
            };

            this.MainContent.Add(
                InfoBox.Info(             
                    new P("An administrator has required that you change your password. Please enter a new password to continue.")
                ),
                ctlError,
                new SlimFormField("New password:", txtPassword1),
                new SlimFormField("Confirm new password:", txtPassword2),
                new ActionButtonContainer(
                    b,
                    new ButtonLinks.CloseModalButtonLink()
                )
            );
        }
    }
}
