/*
 * Reads editor metadata about one argument property from its attributes: visibility, labels,
 * alias, whether it is an output, required or a configuration key, its category, placeholder and
 * custom editor. Each property queries the attributes again on every access. A default instance
 * with no PropertyInfo yields null strings, false flags and Browsable true.
 */
using Privobex.Otter.Web.Controls.Extensions;
using System.ComponentModel;
using System.Reflection;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Web;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    internal readonly struct ArgumentInfo
    {
        private readonly PropertyInfo property;
        private ArgumentInfo(PropertyInfo p)
        {
            this.property = p;
        }

        public PropertyInfo Property => this.property;

        public bool Browsable => this.property?.GetCustomAttribute<BrowsableAttribute>()?.Browsable ?? true;
        public string Name => this.property?.Name;
        /// <summary>
        /// Falls back to the property's own name when no DisplayNameAttribute is present.
        /// </summary>
        public string DisplayName => this.property?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.property?.Name;
        public string Alias => this.property?.GetCustomAttribute<ScriptAliasAttribute>()?.Alias;
        public bool IsOutput => this.property?.GetCustomAttribute<OutputAttribute>() != null;
        public bool IsRequired => this.property?.GetCustomAttribute<RequiredAttribute>() != null;
        public bool IsKey => this.property?.GetCustomAttribute<ConfigurationKeyAttribute>() != null;
        public string Category => this.property?.GetCustomAttribute<CategoryAttribute>()?.Category;
        /// <summary>
        /// True when the declaring type's DefaultPropertyAttribute names this property; for
        /// example, a class marked DefaultProperty("Path") makes its Path property the default.
        /// </summary>
        public bool IsDefault => this.property != null && this.property.Name == this.property.DeclaringType.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
        /// <summary>
        /// PlaceholderTextAttribute wins; otherwise the DefaultValueAttribute value, which may be
        /// of any type, serves as the placeholder.
        /// </summary>
        public object PlaceholderText => this.property?.GetCustomAttribute<PlaceholderTextAttribute>()?.Text ?? this.property?.GetCustomAttribute<DefaultValueAttribute>()?.Value;
        public System.Type EditorType => this.property?.GetCustomAttribute<CustomEditorAttribute>()?.EditorType;


        public static ArgumentInfo Get(PropertyInfo prop) => new ArgumentInfo(prop);
    }
}
