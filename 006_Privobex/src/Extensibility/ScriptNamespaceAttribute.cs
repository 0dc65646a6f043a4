#nullable enable
using System;
using System.Reflection;

namespace Privobex.Extensibility;

/// <summary>
/// The OtterScript namespace of a component (on a class) or of all components of an assembly. Without it, the namespace is
/// the assembly name.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = false)]
public sealed class ScriptNamespaceAttribute : Attribute
{
    public ScriptNamespaceAttribute(string @namespace)
    {
        if (string.IsNullOrWhiteSpace(@namespace))
            throw new ArgumentNullException(nameof(@namespace));

        this.Namespace = @namespace;
    }

    public string Namespace { get; }
    /// <summary>
    /// When set, editors write the component's alias without its namespace.
    /// </summary>
    public bool PreferUnqualified { get; set; }

    public static string GetScriptNamespace(Type type) => GetScriptNamespace(type, true)!;
    public static string? GetScriptNamespace(Type type, bool useAssemblyNameAsDefault)
    {
        ArgumentNullException.ThrowIfNull(type);

        return type.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace
            ?? type.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace
            ?? (useAssemblyNameAsDefault ? type.Assembly.GetName().Name : null);
    }
}
