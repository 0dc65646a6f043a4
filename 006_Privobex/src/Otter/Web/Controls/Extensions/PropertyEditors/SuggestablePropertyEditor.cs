using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Otter.Extensibility;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.Web.Controls.Extensions.PropertyEditors
{
    /// <summary>
    /// Edits a property marked SuggestibleValueAttribute with a text input that offers
    /// autocomplete. Its suggestions come from the provider type named by the attribute. The
    /// provider is given the configuration snapshot that ExtensionEditor passes through
    /// ProcessAllValues, so suggestions can depend on the other fields' values. Empty input leaves
    /// the property unchanged.
    /// </summary>
    internal sealed class SuggestablePropertyEditor : PropertyEditor
    {
        private SuggestableTextBox EditorControl => (SuggestableTextBox)base.EditorControl;

        public SuggestablePropertyEditor(PropertyInfo property)
            : base(property, new SuggestableTextBox(property))
        {
        }

        protected internal override void BindToControl(object instance)
        {
            // Any property type is shown through ToString, but WriteToInstance sets a string back,
            // so this editor fits string properties.
            this.EditorControl.Value = this.Property.GetValue(instance)?.ToString();
        }
        protected internal override void WriteToInstance(object instance)
        {
            if (!string.IsNullOrEmpty(this.EditorControl.Value))
                this.Property.SetValue(instance, this.EditorControl.Value);
        }
        /// <summary>
        /// Keeps the snapshot on the text box for later autocomplete requests.
        /// </summary>
        protected internal override void ProcessAllValues(IComponentConfiguration config)
        {
            this.EditorControl.config = config;
        }
        protected internal override string GetRawValue()
        {
            // Empty text becomes null and is omitted from the snapshot.
            return this.EditorControl.Value.NullIf(string.Empty);
        }

        private sealed class SuggestableTextBox : SimpleInput, IMandatoryClientIdPolicyContainer
        {
            /// <summary>
            /// Null until ProcessAllValues runs. Any lookup made before then passes null to the
            /// provider.
            /// </summary>
            public IComponentConfiguration config;

            /// <summary>
            /// Asks for a client id to always be rendered for this input.
            /// </summary>
            bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

            public SuggestableTextBox(PropertyInfo property)
            {
                // GetPropertyEditor only chooses this editor when the attribute is present, so
                // attr is not null on that path.
                var attr = property.GetCustomAttribute<SuggestibleValueAttribute>();
                var suggestionProvider = attr.SuggestionProvider;

                this.Required = property.GetCustomAttribute<RequiredAttribute>() != null;
                this.DefaultText = property.GetCustomAttribute<PlaceholderTextAttribute>()?.Text;
                // The DefaultValueAttribute value is only the starting text. BindToControl
                // replaces it with the instance's value.
                this.Value = property.GetCustomAttribute<DefaultValueAttribute>()?.Value?.ToString();
                this.GetAutoCompleteValues = async (string term) =>
                {
                    // A new provider instance is created for every lookup. It needs a public
                    // parameterless constructor and must implement ISuggestionProvider.
                    var provider = (Privobex.Web.ISuggestionProvider)Activator.CreateInstance(suggestionProvider);
                    var suggestions = await provider.GetSuggestionsAsync(this.config).ToListAsync().ConfigureAwait(false);

                    // An empty term returns every suggestion. Otherwise the match is a
                    // case-insensitive prefix, so "pro" matches "Production".
                    if (string.IsNullOrEmpty(term))
                        return suggestions;

                    return suggestions.Where(s => s.StartsWith(term, StringComparison.OrdinalIgnoreCase));
                };
            }
        }
    }
}
