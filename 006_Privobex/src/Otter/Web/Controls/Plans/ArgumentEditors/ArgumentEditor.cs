/*
 * Turns a reflected property into a form field with a Knockout-bound editor. ArgumentEditor reads
 * the property's EditorFieldAttribute once, at construction. GetFormField then picks the label and
 * help text and asks the subclass for the editor markup through BuildEditorHtml.
 * BoolArgumentEditor emits a checkbox wrapped in its own label. StringArgumentEditor picks a
 * textarea, password or text input and binds it with dpvalue.
 */
using System;
using System.Reflection;
using Privobex.Otter.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.DP;

namespace Privobex.Otter.Web.Controls.Plans.ArgumentEditors
{
    public class BoolArgumentEditor : ArgumentEditor
    {
        public BoolArgumentEditor(PropertyInfo property)
            : base(property)
        {
        }

        protected override ISimpleControl BuildEditorHtml()
        {
            // The inline label ignores EditorField.Label. TrimEnd strips every trailing colon, so
            // a display name of "Enabled:" renders as "Enabled".
            var labelText = Property.GetDisplayName() ?? Property.Name;

            var checkBox = new Element("input", new ElementAttribute("type", "checkbox"),
                KoBind.@checked(Property.Name));

            return new Element("label", checkBox, " ", labelText.TrimEnd(':'));
        }
    }


    public abstract class ArgumentEditor
    {
        protected ArgumentEditor(PropertyInfo property)
        {
            this.Property = property;
            // This is null when the property has no EditorFieldAttribute, which is why every use
            // of it goes through ?.
            this.EditorField = Property.GetCustomAttribute<EditorFieldAttribute>();
        }

        protected EditorFieldAttribute EditorField { get; }
        protected PropertyInfo Property { get; }

        public SlimFormField GetFormField()
        {
            // Falls back from the attribute's label to the display name and then to GeneratedName,
            // so a property Timeout with neither becomes "Timeout:".
            var labelText = EditorField?.Label ?? Property.GetDisplayName() ?? this.GeneratedName;
            // Help text has no generated fallback, so it stays null when neither the attribute nor
            // a description supplies one.
            var helpText = EditorField?.HelpText ?? Property.GetDescription();

            return new SlimFormField(labelText, this.BuildEditorHtml()) { HelpText = helpText };
        }

        protected virtual string GeneratedName => Property.Name + ":";

        protected abstract ISimpleControl BuildEditorHtml();
    }


    public class StringArgumentEditor : ArgumentEditor
    {
        public StringArgumentEditor(PropertyInfo property)
            : base(property)
        {
        }

        protected override ISimpleControl BuildEditorHtml()
        {
            Element editorElement;
            // With no EditorField attribute the switch sees null: a password field when the
            // property's FieldEditModeAttribute, which the property editors read, asks for one,
            // else a plain text input.
            switch (this.EditorField?.EditMode)
            {
                case FieldEditMode.Multiline:
                    editorElement = new Element("textarea", new ElementAttribute("rows", "3"));
                    break;

                case FieldEditMode.Password:
                case null when Property.GetCustomAttribute<Privobex.Web.FieldEditModeAttribute>()?.EditMode == Privobex.Web.FieldEditMode.Password:
                    editorElement = new Element("input", new ElementAttribute("type", "password"));
                    break;

                default:
                    editorElement = new Element("input", new ElementAttribute("type", "text"));
                    break;
            }

            // Every branch gets the same binding; for a property named Host this is "dpvalue:
            // Host".
            editorElement.Attributes["data-bind"] = "dpvalue: " + Property.Name;
            return editorElement;
        }
    }
}
