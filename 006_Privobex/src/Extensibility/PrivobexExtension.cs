#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Privobex.Extensibility;

/// <summary>
/// An installed extension: an assembly (built in or from a package) and the components found in it.
/// </summary>
public sealed class PrivobexExtension
{
    internal PrivobexExtension(string name, Version version, string? path, Assembly? assembly, IReadOnlyList<ExtensionComponent> components, ExtensionLoadResult loadResult, string? description = null, string? iconUrl = null)
    {
        this.Name = name;
        this.Version = version;
        this.Path = path;
        this.Assembly = assembly;
        this.AllComponents = components;
        this.LoadResult = loadResult;
        this.Description = description;
        this.IconUrl = iconUrl;
    }

    public string Name { get; }
    public Version Version { get; }
    /// <summary>
    /// The package file the extension came from; null for built-in extensions.
    /// </summary>
    public string? Path { get; }
    public Assembly? Assembly { get; }
    public string? Description { get; }
    public string? IconUrl { get; }
    public IReadOnlyList<ExtensionComponent> AllComponents { get; }
    public ExtensionLoadResult LoadResult { get; }
    public bool BuiltIn => this.Path == null;

    public override string ToString() => $"{this.Name} {this.Version}";
}
