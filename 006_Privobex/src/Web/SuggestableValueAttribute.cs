using System;

namespace Privobex.Web;

/// <summary>
/// The property's editor offers suggestions: from the given provider type, or the fixed values.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SuggestableValueAttribute : Attribute
{
    public SuggestableValueAttribute(Type suggestionProvider) => this.SuggestionProvider = suggestionProvider;
    public SuggestableValueAttribute(params string[] staticValues) => this.StaticValues = staticValues;

    public Type SuggestionProvider { get; }
    public string[] StaticValues { get; }
}
