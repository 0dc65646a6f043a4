/*
 * Edits a string[] property in a five-row multiline text box, one element per line. Binding joins
 * the array with Environment.NewLine. Writing splits on line breaks, or sets null for an empty
 * box.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;

namespace Privobex.Otter.Web.Controls.Extensions.PropertyEditors
{
    public class StringArrayPropertyEditor : StringPropertyEditor
    {
        public StringArrayPropertyEditor(PropertyInfo property)
            : base(property)
        {
            this.EditorControl.TextMode = TextBoxMode.MultiLine;
            this.EditorControl.Rows = 5;
        }

        protected override string EditorLabel => base.EditorLabel + " (one per line)";

        protected internal override void BindToControl(object instance)
        {
            // A null array shows an empty box.
            this.EditorControl.Text = string.Join(Environment.NewLine, (string[])this.Property.GetValue(instance, null) ?? new string[0]);
        }
        protected internal override void WriteToInstance(object instance)
        {
            if (string.IsNullOrEmpty(this.EditorControl.Text))
            {
                // An empty box sets the property to null, not to an empty array.
                this.Property.SetValue(instance, null);
            }
            else
            {
                // "a\r\nb\nc" becomes ["a","b","c"]. A trailing line break gives a final empty
                // element, so "a\n" becomes ["a",""].
                this.Property.SetValue(instance, Regex.Split(this.EditorControl.Text, @"\r?\n"), null);
            }
        }
        protected internal override string GetRawValue()
        {
            return this.EditorControl.Text.NullIf(string.Empty);
        }
    }
}
