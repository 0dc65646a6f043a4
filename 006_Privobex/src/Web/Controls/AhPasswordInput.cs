using System.Security;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A password input; the posted password is never written back to the page.
    /// </summary>
    public class AhPasswordInput : AhTextInput
    {
        public AhPasswordInput()
        {
            // Browsers are asked not to offer saved entries for this field.
            this.AllowBrowserAutoComplete = false;
        }

        public string PasswordValue
        {
            get => this.Value;
            set => this.Value = value;
        }
        public SecureString Password
        {
            get => AH.CreateSecureString(this.Value);
            set => this.Value = value.Unprotect();
        }

        private protected override string InputType => "password";

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var value = this.Value;
            // The value is cleared only while writing and then restored, so server code can still
            // read the posted password after the page is written.
            this.Value = null;
            base.WriteHtml(writer);
            this.Value = value;
        }
    }
}
