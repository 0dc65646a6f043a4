#nullable enable
using System;

namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// Marks a variable function that reads a configuration variable an extension needs, set by an administrator.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class ExtensionConfigurationVariableAttribute : Attribute
{
    public ExpectedValueDataType Type { get; set; }
    public Type? SuggestionProvider { get; set; }
    public bool Required { get; set; }
}
