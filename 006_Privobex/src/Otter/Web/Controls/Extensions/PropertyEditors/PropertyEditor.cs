/*
 * Abstract base that pairs one reflected property with one post control. It supplies the form
 * label, help text and required flag, all taken from attributes, and wraps them in a
 * SlimFormField. Subclasses copy values between the control and an instance, and report a raw
 * string for the shared configuration.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.Web.Controls.Extensions.PropertyEditors
{
    public abstract class PropertyEditor
    {
        protected PropertyEditor(PropertyInfo property, ISimplePostControl editorControl)
        {
            this.Property = property;
            this.EditorControl = editorControl;

            // Null when the property has no FieldEditModeAttribute.
            this.EditMode = this.Property.GetCustomAttribute<Privobex.Web.FieldEditModeAttribute>()?.EditMode;
        }

        protected Privobex.Web.FieldEditMode? EditMode { get; }
        protected ISimplePostControl EditorControl { get; }
        protected internal PropertyInfo Property { get; }
        /// <summary>
        /// For example, [DisplayName("Port")] gives "Port:". Without the attribute, a property
        /// named Timeout gives "Timeout:".
        /// </summary>
        protected virtual string EditorLabel => (this.Property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Property.Name) + ":";
        public virtual string EditorHelpText => this.Property.GetCustomAttribute<DescriptionAttribute>()?.Description;
        public virtual bool Required => this.Property.GetCustomAttribute<RequiredAttribute>() != null;

        public SlimFormField GetFormField()
        {
            return new SlimFormField(this.EditorLabel, this.EditorControl)
            {
                HelpText = new LiteralHtml(this.EditorHelpText)
            };
        }
        protected internal abstract void BindToControl(object instance);
        protected internal abstract void WriteToInstance(object instance);
        /// <summary>
        /// Return null to keep this property out of the raw-value dictionary that ExtensionEditor
        /// builds.
        /// </summary>
        protected internal abstract string GetRawValue();
        /// <summary>
        /// Called once per container with the snapshot of all editors' raw values. The default
        /// ignores it.
        /// </summary>
        protected internal virtual void ProcessAllValues(IComponentConfiguration config)
        {
        }
    }
}
