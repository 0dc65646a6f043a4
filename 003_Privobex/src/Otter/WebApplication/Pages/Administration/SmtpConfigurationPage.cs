/*
 * Edits the stored SMTP settings in a modal form and can send a test message with the values
 * currently typed. Both buttons read the same input controls. The test button builds an SmtpClient
 * and MailMessage straight from the form, without saving anything, and reports any failure in the
 * error box. The save button writes every field back to OtterConfig.Smtp, invalidates the config
 * cache and closes the modal.
 */
using Privobex.Otter.Diagnostics;
using Privobex.Otter.Extensions;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Net.Mail;

namespace Privobex.Otter.WebApplication.Pages.Administration;

[ModalPage]
[PageTitle("SMTP Configuration")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[CanonicalUrl("/administration/smtp")]
internal sealed class SmtpConfigurationPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SmtpConfigurationPage>();

    protected override void CreateChildControls()
    {
        // Hidden by default, this box is shown only by the test button's catch block.
        var ctlError = new InfoBox
        {
            BoxType = InfoBoxType.Error,
            Visible = false
        };

        var txtEmailFromAddress = new AhTextInput
        {
            Required = true,
            Value = OtterConfig.Smtp.FromAddress
        };

        var txtServerName = new AhTextInput
        {
            Required = true,
            Value = OtterConfig.Smtp.Host
        };

        var txtServerPort = new AhTextInput
        {
            Width = AhTextInput.Widths._75,
            Type = ValidationType.Integer,
            Value = OtterConfig.Smtp.Port.ToString()
        };

        var chkEnableSSL = new AhCheckboxInput
        {
            Checked = OtterConfig.Smtp.EnableSSL,
            LabelText = "Use SSL/TLS"
        };

        var txtEmailUser = new AhTextInput
        {
            Value = OtterConfig.Smtp.UserName
        };

        // The stored password is loaded into the input, so saving without touching it keeps the
        // same value.
        var txtEmailPassword = new AhPasswordInput
        {
            PasswordValue = OtterConfig.Smtp.Password
        };

        var txtToEmail = new AhTextInput();

        var btnSendTest = new PostBackButtonLink
        {
            Classes = { "button", "solid", "blue" },
            InnerText = "Send Test Email",
            Click = () =>
            {
                // Failed page validation (such as a blank required field) stops the test before
                // any connection is tried.
                if (!this.IsValid)
                    return;

                // Any error from a previous test is hidden before the new attempt.
                ctlError.Visible = false;

                try
                {
                    // A blank recipient is thrown so it is reported through the same catch block
                    // as SMTP failures.
                    if (string.IsNullOrWhiteSpace(txtToEmail.Value))
                        throw new InvalidOperationException("Test email address cannot be blank. Please enter an email address to send the test email to.");

                    // When AH.ParseInt returns null for the port text, port 25 is used.
                    using var smtp = new SmtpClient(txtServerName.Value, (AH.ParseInt(txtServerPort.Value) ?? 25))
                    {
                        EnableSsl = chkEnableSSL.Checked,
                        Credentials = !string.IsNullOrEmpty(txtEmailUser.Value) ? new System.Net.NetworkCredential(txtEmailUser.Value, txtEmailPassword.PasswordValue) : null
                    };

                    // The MailAddress constructor throws FormatException for a malformed address,
                    // which the catch below reports like any send error.
                    using var email = new MailMessage
                    {
                        From = new MailAddress(txtEmailFromAddress.Value),
                        Subject = "ProGet Test Email",
                        Body = "ProGet Test Email sent " + System.DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss"),
                        To = { new MailAddress(txtToEmail.Value) }
                    };

                    smtp.Send(email);
                }
                catch (Exception ex)
                {
                    // Every exception from the send path is shown to the user and none is
                    // rethrown.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new LiteralHtml("Error sending email: " + ex.Message, true));
                }
            }
        };

        var btnSave = new PostBackButtonLink
        {
            Classes = { "button", "solid", "blue" },
            InnerText = "Save Changes",
            Click = () =>
            {
                if (!this.IsValid)
                    return;

                OtterConfig.Smtp.Host = txtServerName.Value;
                OtterConfig.Smtp.FromAddress = txtEmailFromAddress.Value;
                // This uses the same fallback as the test send: port 25 when AH.ParseInt returns
                // null.
                OtterConfig.Smtp.Port = AH.ParseInt(txtServerPort.Value) ?? 25;
                OtterConfig.Smtp.UserName = txtEmailUser.Value;
                OtterConfig.Smtp.Password = txtEmailPassword.PasswordValue;
                OtterConfig.Smtp.EnableSSL = chkEnableSSL.Checked;
                // The cache is invalidated only after all six settings are assigned.
                OtterConfig.InvalidateCache();

                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
            ctlError,
            new SlimFormField("From address:", txtEmailFromAddress),
            new SlimFormField("Host:", txtServerName),
            new SlimFormField("Port:", txtServerPort, chkEnableSSL)
            {
                HelpText = "The default SMTP ports are 25 for unsecured connections and 587 for SSL/TLS connections"
            },
            new SlimFormField("SMTP user name:", txtEmailUser),
            new SlimFormField("SMTP password:", txtEmailPassword),
            new SlimFormField("Test email address:", new Div(txtToEmail, new ActionButtonContainer(btnSendTest))),
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );
    }
}
