using System.Reflection;
using System.Web.UI.WebControls;
using Privobex.Documentation;
using Privobex.Otter.Extensions;
using Privobex.Web.Controls;

namespace Privobex.Otter.Web.Controls.Extensions.PropertyEditors
{
    /// <summary>
    /// Creates a simple string editor.
    /// </summary>
    /// <remarks>
    /// This editor is used for .NET string properties.
    /// </remarks>
    public class StringPropertyEditor : PropertyEditor
    {
        /// <summary>
        /// Gets the associated input control.
        /// </summary>
        protected new ValidatingTextBox EditorControl => (ValidatingTextBox)base.EditorControl;

        /// <summary>
        /// Initializes a new instance of the <see cref="StringPropertyEditor"/> class.
        /// </summary>
        /// <param name="property">The underlying property.</param>
        public StringPropertyEditor(PropertyInfo property)
            : base(property, new ValidatingTextBox())
        {
            var editMode = this.EditMode;
            if (editMode != null)
            {
                // Only Multiline and Password change the text box; any other mode keeps the
                // single-line default.
                switch (editMode.GetValueOrDefault())
                {
                    case Privobex.Web.FieldEditMode.Multiline:
                        this.EditorControl.TextMode = TextBoxMode.MultiLine;
                        this.EditorControl.Rows = 3;
                        break;
                    case Privobex.Web.FieldEditMode.Password:
                        this.EditorControl.DefaultText = "unchanged";
                        this.EditorControl.TextMode = TextBoxMode.Password;
                        break;
                }
            }

            this.EditorControl.Required = this.Required;

            // Runs after the edit-mode switch, so a placeholder attribute replaces the "unchanged"
            // hint of a password field.
            var placeholderText = this.Property.GetCustomAttribute<PlaceholderTextAttribute>()?.Text;
            if (!string.IsNullOrWhiteSpace(placeholderText))
                this.EditorControl.DefaultText = placeholderText;
        }

        /// <summary>
        /// Binds the control values to the specified instance.
        /// </summary>
        /// <param name="instance">Instance to bind to.</param>
        protected internal override void BindToControl(object instance)
        {
            // A null property value shows as an empty box; non-string values are shown through
            // ToString.
            this.EditorControl.Text = this.Property.GetValue(instance, null)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Writes the control values to the specified instance.
        /// </summary>
        /// <param name="instance">Instance to write to.</param>
        protected internal override void WriteToInstance(object instance)
        {
            // In password mode a blank box means the user left the stored value alone, so the
            // property is written only when text was entered; other modes always write, even an
            // empty string.
            if (this.EditorControl.TextMode != TextBoxMode.Password || !string.IsNullOrEmpty(this.EditorControl.Text))
                this.Property.SetValue(instance, this.EditorControl.Text, null);
        }

        protected internal override string GetRawValue()
        {
            // Mirrors the write rule: a blank password box reports null rather than an empty
            // string, so callers can tell "unchanged" from "cleared".
            if (this.EditorControl.TextMode == TextBoxMode.Password && string.IsNullOrEmpty(this.EditorControl.Text))
                return null;

            return this.EditorControl.Text;
        }
    }
}
