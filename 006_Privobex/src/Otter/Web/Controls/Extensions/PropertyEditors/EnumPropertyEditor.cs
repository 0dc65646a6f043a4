/*
 * Edits an enum property with a select list that has one option per enum member. Each option shows
 * the member's Description, or its name when there is none, and uses the member's integer value as
 * a string. Binding and raw values go through that same integer string form.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.Web.Controls.Extensions.PropertyEditors
{
    public class EnumPropertyEditor : PropertyEditor
    {
        public EnumPropertyEditor(PropertyInfo property)
            : base(property, new Select())
        {
            // The public static fields of an enum type are its members. For example, a member Fast
            // = 2 with [Description("Quick mode")] becomes an option with text "Quick mode" and
            // value "2".
            this.EditorControl.Items.AddRange(
                this.Property
                    .PropertyType
                    .GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Select(f => new
                    {
                        Name = f.Name,
                        TextAttribute = f.GetCustomAttribute<DescriptionAttribute>(),
                        Value = (int)f.GetValue(null)
                    })
                    .Select(f => new
                    {
                        Name = f.TextAttribute != null ? f.TextAttribute.Description : f.Name,
                        Value = f.Value
                    })
                    .Select(f => new Option(f.Name, f.Value.ToString()))
                    .ToArray()
            );
        }

        protected new Select EditorControl => (Select)base.EditorControl;

        protected internal override void BindToControl(object instance)
        {
            // Converts the value to its integer string so that it matches the option values built
            // in the constructor.
            this.EditorControl.SelectedValue = Convert.ToInt32(this.Property.GetValue(instance, null)).ToString();
        }
        protected internal override void WriteToInstance(object instance)
        {
            // An empty selection leaves the property as it was.
            if (!string.IsNullOrEmpty(this.EditorControl.SelectedValue))
                this.Property.SetValue(instance, int.Parse(this.EditorControl.SelectedValue), null);
        }
        protected internal override string GetRawValue()
        {
            // Null when AH.ParseInt returns null, in which case the property is left out of the
            // configuration snapshot.
            return AH.ParseInt(this.EditorControl.SelectedValue)?.ToString();
        }
    }
}
