/*
 * Edits an int property with the string editor's text box, marking its validation type as integer,
 * and writes the text as a number.
 */
using System;
using System.Reflection;
using System.Web.UI.WebControls;

namespace Privobex.Otter.Web.Controls.Extensions.PropertyEditors
{
    public class IntPropertyEditor : StringPropertyEditor
    {
        public IntPropertyEditor(PropertyInfo property)
            : base(property)
        {
            this.EditorControl.Type = ValidationDataType.Integer;
        }

        protected internal override void WriteToInstance(object instance)
        {
            // Writes 0 when AH.ParseInt returns null for the text.
            this.Property.SetValue(instance, AH.ParseInt(this.EditorControl.Text) ?? 0, null);
        }
        protected internal override string GetRawValue()
        {
            return AH.ParseInt(this.EditorControl.Text)?.ToString();
        }
    }
}
