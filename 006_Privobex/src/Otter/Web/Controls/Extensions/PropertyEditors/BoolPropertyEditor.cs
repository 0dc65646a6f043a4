/*
 * Edits a bool property with a checkbox whose text is the property's display name, or its name
 * when there is none. The checkbox state is read from and written to the property through
 * reflection. The raw value is bool.ToString, so it is always "True" or "False" and always appears
 * in the shared configuration. A nested container class forwards post-control calls to a wrapped
 * checkbox.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.Otter.Web.Controls.Extensions.PropertyEditors
{
    public class BoolPropertyEditor : PropertyEditor
    {
        public BoolPropertyEditor(PropertyInfo property)
            : base(property, new SimpleCheckBox())
        {
            // For example, [DisplayName("Enabled:")] becomes the text "Enabled", so a trailing
            // colon is not shown next to the box.
            var displayName = this.Property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Property.Name;
            this.EditorControl.Text = displayName.TrimEnd(':');
        }

        protected new CheckBox EditorControl => (CheckBox)base.EditorControl;

        protected internal override void BindToControl(object instance)
        {
            // The unboxing cast requires the property type to be exactly bool, which
            // GetPropertyEditor ensures.
            this.EditorControl.Checked = (bool)this.Property.GetValue(instance, null);
        }
        protected internal override void WriteToInstance(object instance)
        {
            this.Property.SetValue(instance, this.EditorControl.Checked, null);
        }
        protected internal override string GetRawValue()
        {
            // Never null, so this property is always present in the configuration given to other
            // editors.
            return this.EditorControl.Checked.ToString();
        }

        /// <summary>
        /// Forwards every ISimplePostControl member to the wrapped checkbox. When rendering, it
        /// writes the checkbox HTML first, then a script element if AutoPostBack is set.
        /// </summary>
        private class SimpleCheckBoxContainer : ISimplePostControl, ISimpleControl
        {
            private ISimplePostControl checkbox;

            public bool AutoPostBack { get; set; }

            public SimpleCheckBoxContainer(SimpleCheckBox checkbox)
            {
                this.checkbox = checkbox;
            }

            bool ISimplePostControl.IsParticipatingInPost => this.checkbox.IsParticipatingInPost;
            string ISimplePostControl.Key
            {
                get
                {
                    return this.checkbox.Key;
                }
                set
                {
                    this.checkbox.Key = value;
                }
            }
            void ISimplePostControl.ProcessValidPost()
            {
                this.checkbox.ProcessValidPost();
            }
            void ISimplePostControl.SetValue(string value)
            {
                this.checkbox.SetValue(value);
            }
            void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer)
            {
                ((ISimpleControl)this.checkbox).WriteHtml(writer);
                if (!this.AutoPostBack)
                    return;

                writer.Write("<script type=\"text/javascript\">");
                writer.Write("</script>");
            }
        }
    }
}
