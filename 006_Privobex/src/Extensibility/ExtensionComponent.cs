#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Documentation;

namespace Privobex.Extensibility;

/// <summary>
/// A class of an extension that derives from one of the extensible types.
/// </summary>
public sealed class ExtensionComponent
{
    internal ExtensionComponent(Type componentType, Type baseType, string extensionName)
    {
        this.ComponentType = componentType;
        this.ComponentBaseType = baseType;
        this.ExtensionName = extensionName;
        // Falls back to the class name when there is no DisplayName attribute.
        this.Name = componentType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? componentType.Name;
        this.Description = componentType.GetCustomAttribute<DescriptionAttribute>()?.Description;
        this.Tags = componentType.GetCustomAttributes<TagAttribute>().Select(t => t.Tag).ToArray();
        // Only an Obsolete attribute on the class itself counts (inherit is false). Disabled
        // components are left out of GetAllComponents unless IncludeDisabled is given.
        this.Disabled = componentType.IsDefined(typeof(ObsoleteAttribute), false);
    }

    public Type ComponentType { get; }
    /// <summary>
    /// The extensible type the component derives from.
    /// </summary>
    public Type ComponentBaseType { get; }
    public string ExtensionName { get; }
    /// <summary>
    /// Falls back to the extension name when the assembly has no name.
    /// </summary>
    public string ExtensionAssemblyName => this.ComponentType.Assembly.GetName().Name ?? this.ExtensionName;
    public string Name { get; }
    public string? Description { get; }
    public IReadOnlyList<string> Tags { get; }
    public bool Disabled { get; }
    /// <summary>
    /// In the "Namespace.Type,Assembly" form that GetPossiblyExtensibleType resolves.
    /// </summary>
    public string ComponentTypeNameAndAssembly => $"{this.ComponentType.FullName},{this.ComponentType.Assembly.GetName().Name}";

    public override string ToString() => this.Name;
}
