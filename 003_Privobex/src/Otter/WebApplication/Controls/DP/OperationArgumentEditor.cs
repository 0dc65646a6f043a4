/*
 * Builds the labelled form field for one property of an operation's argument type. The input kind
 * follows the property's FieldEditModeAttribute, and the label, placeholder and help text come
 * from its attributes and its ArgumentInfo.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    public class OperationArgumentEditor
    {
        internal OperationArgumentEditor(in ArgumentInfo argInfo)
        {
            this.ArgInfo = argInfo;
            // EditMode is null when the property or the attribute is absent, and the default
            // branch then renders a text input.
            this.EditMode = this.Property?.GetCustomAttribute<Privobex.Web.FieldEditModeAttribute>()?.EditMode;
        }

        protected internal IOperationEditorContext EditorContext { get; internal set; }
        protected FieldEditMode? EditMode { get; }
        protected PropertyInfo Property => this.ArgInfo.Property;
        /// <summary>
        /// Prefers the DisplayName attribute over the property name and appends a colon, e.g.
        /// "Path:".
        /// </summary>
        protected virtual string GeneratedName => (this.Property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Property.Name) + ":";

        private ArgumentInfo ArgInfo { get; }

        protected virtual ISimpleControl BuildEditorHtml()
        {
            var result = this.EditMode switch
            {
                FieldEditMode.Multiline => new Element("textarea") { Attributes = { ["rows"] = "3" } },
                FieldEditMode.Password => new Element("input") { Attributes = { ["type"] = "password" } },
                _ => new Element("input") { Attributes = { ["type"] = "text" } }
            };

            var argInfo = ArgumentInfo.Get(this.Property);

            object placeholderText = argInfo.PlaceholderText;
            // A bool property without a placeholder shows "false", the value it takes when the
            // field is left empty.
            if (placeholderText == null && this.Property.PropertyType == typeof(bool))
            {
                placeholderText = "false";
            }

            if (placeholderText != null)
            {
                result.Attributes["placeholder"] = placeholderText.ToString();
            }

            // File and Directory modes keep the text input and add a file browser to the binding.
            // Its files flag tells the two modes apart.
            if (this.EditMode == FieldEditMode.File || this.EditMode == FieldEditMode.Directory)
            {
                var isFile = this.EditMode == FieldEditMode.File ? "true" : "false";
                result.Attributes["data-bind"] = "planargvalue: " + this.Property.Name + ", filebrowser: { files: " + isFile + " }";
            }
            else
            {
                result.Attributes["data-bind"] = "planargvalue: " + this.Property.Name;
            }

            return result;
        }

        public SlimFormField GetFormField()
        {
            var title = this.GeneratedName;
            // Description is null when the attribute is absent, and it is passed to the help text
            // as is.
            var description = this.Property.GetCustomAttribute<DescriptionAttribute>()?.Description;

            return new SlimFormField((LiteralHtml)title, this.BuildEditorHtml())
            {
                HelpText = new LiteralHtml(description)
            };
        }
    }
}
