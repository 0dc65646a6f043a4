/*
 * Defines property attributes that choose how plan operation arguments are edited in the web UI,
 * and the editors that turn a reflected property into an HTML form field. ArgumentInfo wraps a
 * PropertyInfo and reads its metadata attributes anew on every access. OperationArgumentEditor
 * picks a text input, textarea or password input from the property's edit mode, adds a
 * placeholder, and binds the element through a data-bind attribute named after the property.
 * GetFormField then pairs that element with a label and help text. FilePathArgumentEditor replaces
 * the element with one carrying a file browser binding, and FilePathEditorAttribute names that
 * editor type to its base attribute.
 */
using System;
using System.Reflection;

namespace Privobex.Otter.Web.Controls
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class BrowsablePathAttribute : Extensions.CustomEditorAttribute
    {
        /// <summary>
        /// The editor type is fixed to BrowsablePathEditor; only the browser type varies per use.
        /// </summary>
        public BrowsablePathAttribute(Type pathBrowser) : base(typeof(Plans.ArgumentEditors.BrowsablePathEditor))
        {
            this.PathBrowserType = pathBrowser;
        }

        public Type PathBrowserType { get; }
    }
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class SuggestibleValueAttribute : Attribute
    {
        public SuggestibleValueAttribute(Type suggestionProvider)
        {
            this.SuggestionProvider = suggestionProvider;
        }

        public Type SuggestionProvider { get; }
    }
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class TriggerPostBackOnChangeAttribute : Attribute
    {
        public TriggerPostBackOnChangeAttribute()
        {
        }
    }
}

namespace Privobex.Otter.Web.Controls.Plans
{
    public sealed class FilePathArgumentEditor : OperationArgumentEditor
    {
        public FilePathArgumentEditor(System.Reflection.PropertyInfo prop) : base(prop)
        {
            // When the property lacks FilePathEditorAttribute the flag is false, so the binding
            // below renders files: false.
            this.incluseFiles = prop.GetCustomAttribute<FilePathEditorAttribute>()?.IncludeFiles ?? false;
        }

        private readonly bool incluseFiles;

        protected override Privobex.Web.Controls.ISimpleControl BuildEditorHtml()
        {
            // For a property named Path with IncludeFiles set, this yields "planargvalue: Path,
            // filebrowser: { files: true }". The doubled braces in the format string become
            // literal braces. This override skips the base edit mode and placeholder handling
            // entirely.
            return new Privobex.Web.Controls.Element("input") { Attributes = { ["type"] = "text", ["data-bind"] = string.Format("planargvalue: {0}, filebrowser: {{ files: {1} }}", this.Property.Name,this.incluseFiles?"true":"false") } };
        }
    }
    
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class FilePathEditorAttribute : Extensions.CustomEditorAttribute
    {
        /// <summary>
        /// Gets or sets a value indicating whether files may be browsed.
        /// </summary>
        public bool IncludeFiles { get; set; }

        public FilePathEditorAttribute() : base(typeof(FilePathArgumentEditor))
        {
        }
    }

    /// <summary>
    /// Holds only the PropertyInfo, so every member repeats its attribute lookup. A default
    /// instance has a null property and each member then returns null, false or, for Browsable,
    /// true.
    /// </summary>
    internal struct ArgumentInfo
    {
        public System.Reflection.PropertyInfo Property => this.property;
        /// <summary>
        /// A property without BrowsableAttribute counts as browsable.
        /// </summary>
        public bool Browsable => this.property?.GetCustomAttribute<System.ComponentModel.BrowsableAttribute>()?.Browsable ?? true;
        public string Name => this.property?.Name;
        public string DisplayName => this.property?.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? this.property?.Name;
        public string Alias => this.property?.GetCustomAttribute<Privobex.Extensibility.ScriptAliasAttribute>()?.Alias;
        public bool IsOutput => this.property?.GetCustomAttribute<Privobex.Extensibility.OutputAttribute>() != null;
        public bool IsRequired => this.property?.GetCustomAttribute<Documentation.RequiredAttribute>() != null;
        public bool IsKey => this.property?.GetCustomAttribute<Privobex.Extensibility.Configurations.ConfigurationKeyAttribute>() != null;
        public string Category => this.property?.GetCustomAttribute<System.ComponentModel.CategoryAttribute>()?.Category;
        public bool IsDefault
        {
            get
            {
                // With [DefaultProperty("Url")] on the declaring type, only the property named Url
                // is default. Without that attribute the name is compared to null, giving false.
                if (this.property != null)
                    return this.property.Name == this.property.DeclaringType.GetCustomAttribute<System.ComponentModel.DefaultPropertyAttribute>()?.Name;
                else
                    return false;
            }
        }
        public object PlaceholderText
        {
            get
            {
                // PlaceholderTextAttribute wins over DefaultValueAttribute, so the result may be
                // any object, not only a string.
                return this.property?.GetCustomAttribute<Documentation.PlaceholderTextAttribute>()?.Text ?? this.property?.GetCustomAttribute<System.ComponentModel.DefaultValueAttribute>()?.Value;
            }
        }
        public Type EditorType => this.property?.GetCustomAttribute<Otter.Web.Controls.Extensions.CustomEditorAttribute>()?.EditorType;

        private System.Reflection.PropertyInfo property;

        public static ArgumentInfo Get(System.Reflection.PropertyInfo prop)
        {
            return new ArgumentInfo
            {
                property = prop
            };
        }
    }
    public class OperationArgumentEditor
    {
        /// <summary>
        /// The chained constructor runs before the null check. Get only stores the property, and
        /// the base constructor reads it null-safely, so a null argument still reaches the
        /// ArgumentNullException.
        /// </summary>
        protected OperationArgumentEditor(System.Reflection.PropertyInfo property) : this(ArgumentInfo.Get(property))
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
        }

        internal OperationArgumentEditor(ArgumentInfo argInfo)
        {
            this.ArgInfo = argInfo;
            // Null when the property has no FieldEditModeAttribute, which sends BuildEditorHtml to
            // its plain text input.
            this.EditMode = this.Property?.GetCustomAttribute<Privobex.Web.FieldEditModeAttribute>()?.EditMode;
        }
        
        protected internal IOperationEditorContext EditorContext { get; internal set; }
        protected Privobex.Web.FieldEditMode? EditMode { get; }
        protected System.Reflection.PropertyInfo Property => this.ArgInfo.Property;
        /// <summary>
        /// A DisplayName of "Server Name" gives "Server Name:"; without it the property name is
        /// used.
        /// </summary>
        protected virtual string GeneratedName => (this.Property.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? this.Property.Name) + ':';

        private ArgumentInfo ArgInfo { get; }
        
        protected virtual Privobex.Web.Controls.ISimpleControl BuildEditorHtml()
        {
            Privobex.Web.Controls.Element el;
            switch(this.EditMode)
            {
                case Privobex.Web.FieldEditMode.Multiline:
                    el = new Privobex.Web.Controls.Element("textarea")
                    {
                        Attributes =
                        {
                            ["rows"] = "3"
                        }
                    };
                    break;
                case Privobex.Web.FieldEditMode.Password:
                    el = new Privobex.Web.Controls.Element("input")
                    {
                        Attributes =
                        {
                            ["type"] = "password"
                        }
                    };
                    break;
                default:
                    el = new Privobex.Web.Controls.Element("input")
                    {
                        Attributes =
                        {
                            ["type"] = "text"
                        }
                    };
                    break;
            }

            var argInfo = ArgumentInfo.Get(this.Property);
            var placeholderText = argInfo.PlaceholderText;

            // A bool with neither placeholder text nor default value shows "false" as its
            // placeholder.
            if (placeholderText == null && this.Property.PropertyType == typeof(bool))
            {
                placeholderText = "false";
            }

            if (placeholderText != null)
            {
                // ToString turns a non-string default value, such as the number 30, into "30".
                el.Attributes["placeholder"] = placeholderText.ToString();
            }
            // The binding names the property, so it must match the argument's property name
            // exactly.
            el.Attributes["data-bind"] = "planargvalue: " + this.Property.Name;
            return el;
        }

        public Privobex.Web.Controls.SlimFormField GetFormField()
        {
            string generatedName = this.GeneratedName;
            // Null when no DescriptionAttribute exists; it is still passed on as the help text.
            string description = this.Property.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description;

            return new Privobex.Web.Controls.SlimFormField(generatedName, BuildEditorHtml()) { HelpText = new Privobex.Web.Controls.LiteralHtml(description) };
        }
    }

}
