/*
 * Edits a SecureString property with a password text box. The stored secret is never shown; when
 * one exists, the box gets the default text "unchanged". Only non-empty input replaces the secret,
 * as a new read-only SecureString.
 */
using System.Reflection;
using System.Security;
using System.Web.UI.WebControls;
using Privobex.Web.Controls;

namespace Privobex.Otter.Web.Controls.Extensions.PropertyEditors
{
    public class SecureStringPropertyEditor : PropertyEditor
    {
        public SecureStringPropertyEditor(PropertyInfo property)
            : base(property, new ValidatingTextBox())
        {
            ((TextBox)this.EditorControl).TextMode = TextBoxMode.Password;
        }

        protected new ValidatingTextBox EditorControl => (ValidatingTextBox)base.EditorControl;

        protected internal override void BindToControl(object instance)
        {
            var secureString = this.Property.GetValue(instance) as SecureString;
            // With no stored secret, the box is required only if the property has
            // RequiredAttribute. With a secret already stored, Required is not set here, so the
            // box can be left blank.
            if (secureString == null || secureString.Length == 0)
            {
                this.EditorControl.Required = this.Required;
                return;
            }

            this.EditorControl.DefaultText = "unchanged";
        }

        protected internal override void WriteToInstance(object instance)
        {
            // Blank input keeps the existing secret.
            if (!string.IsNullOrEmpty(this.EditorControl.Text))
            {
                var secureString = new SecureString();
                var value = this.EditorControl.Text;
                for (int i = 0; i < value.Length; i++)
                {
                    var c = value[i];
                    secureString.AppendChar(c);
                }

                // Made read-only before assignment, so the value set on the instance cannot be
                // appended to afterwards.
                secureString.MakeReadOnly();

                this.Property.SetValue(instance, secureString);
            }
        }
        protected internal override string GetRawValue()
        {
            // The entered text is passed as plain text into the shared configuration. Blank input
            // becomes null and is omitted.
            return this.EditorControl.Text.NullIf(string.Empty);
        }
    }
}
