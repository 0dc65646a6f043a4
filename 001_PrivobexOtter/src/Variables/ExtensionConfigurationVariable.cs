/*
 * Describes configuration variables that extensions declare as variable-function components, and
 * keeps a lazily built, case-insensitive registry of them keyed by name. The registry scans every
 * loaded extension's components once. It keeps those whose base type is VariableFunction and whose
 * type carries both the configuration-variable and script-alias attributes, and builds one
 * instance per component from its attributes. The static lookups all read that registry, while
 * GetConfigurationVariables finds the stored variables that share this instance's name.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;

#nullable enable

namespace Privobex.Otter.Variables;

public sealed class ExtensionConfigurationVariable
{
    /// <summary>
    /// With PublicationOnly, concurrent first callers may each build the dictionary but only one
    /// result is kept. Names that differ only in case are grouped and the first one wins, so
    /// duplicate aliases do not throw.
    /// </summary>
    private static readonly Lazy<IDictionary<string, ExtensionConfigurationVariable>> allConfigurationVariable = new(() => ExtensionsManager
        .GetExtensions()
        .SelectMany(e => e.AllComponents, (e, c) => new { Extension = e, Component = c })
        .Where(a => a.Component.ComponentBaseType == typeof(VariableFunction))
        .Where(a => Attribute.IsDefined(a.Component.ComponentType, typeof(ExtensionConfigurationVariableAttribute)))
        .Where(a => Attribute.IsDefined(a.Component.ComponentType, typeof(ScriptAliasAttribute)))
        .Select(a => new ExtensionConfigurationVariable(a.Component))
        .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(v => v.Key, v => v.First(), StringComparer.OrdinalIgnoreCase), LazyThreadSafetyMode.PublicationOnly);

    public string Name { get; }
    public ExpectedValueDataType Type { get; }
    public Type? SuggestionProvider { get; }
    public bool Required { get; }
    public string? Description { get; }
    public string? DefaultValue { get; }
    public string ExtensionName { get; }

    public IList<Data.Tables.Variables> GetConfigurationVariables() => DB.Variables_GetVariables().Where(v => string.Equals(v.Variable_Name, this.Name, StringComparison.OrdinalIgnoreCase)).ToList();

    public static bool IsDefined(string name) => allConfigurationVariable.Value.ContainsKey(name);
    /// <summary>
    /// Throws KeyNotFoundException for an unknown name; call IsDefined first when the name may be
    /// absent.
    /// </summary>
    public static ExtensionConfigurationVariable GetExtensionVariable(string variableName) =>
        allConfigurationVariable.Value[variableName];

    public static IList<ExtensionConfigurationVariable> GetAllExtensionVariables() => allConfigurationVariable.Value.Values.ToList();

    public static IList<ExtensionConfigurationVariable> GetExtensionVariables(string extensionName) => allConfigurationVariable.Value.Values.Where(e => string.Equals(extensionName, e.ExtensionName, StringComparison.OrdinalIgnoreCase)).ToList();

    public ExtensionConfigurationVariable(ExtensionComponent component)
    {
        var type = component.ComponentType;

        // Expects the type to carry both attributes, as the registry filter ensures for every
        // component it passes in.
        var customAttribute = type.GetCustomAttribute<ExtensionConfigurationVariableAttribute>();
        var preferredScriptAlias = ScriptAliasAttribute.GetPreferredScriptAlias(type);

        // The preferred script alias becomes the name, which is also the registry key.
        this.Name = preferredScriptAlias.Alias;
        this.Type = customAttribute.Type;
        this.SuggestionProvider = customAttribute.SuggestionProvider;
        this.Required = customAttribute.Required;
        this.Description = type.GetCustomAttribute<DescriptionAttribute>()?.Description;
        // The default is turned into text, so an attribute argument of 5 becomes "5"; a missing
        // attribute or null value gives null.
        this.DefaultValue = type.GetCustomAttribute<DefaultValueAttribute>()?.Value?.ToString();
        this.ExtensionName = component.ExtensionName;
    }
}
