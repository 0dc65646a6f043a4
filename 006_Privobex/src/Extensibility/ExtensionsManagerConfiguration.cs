#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Privobex.Extensibility;

public sealed class ExtensionsManagerConfiguration
{
    /// <summary>
    /// The application's own assembly; it is loaded as a built-in extension.
    /// </summary>
    public Assembly? Core { get; set; }
    /// <summary>
    /// Assembly names that extensions may reference but which are served by this library.
    /// </summary>
    public IReadOnlyList<string> RedirectedAssemblyNames { get; set; } = [];
    public string? ExtensionsPath { get; set; }
    public string? ExtensionsTempPath { get; set; }
    public string? BuiltInExtensionsPath { get; set; }
    public IReadOnlyList<string> FileExtensions { get; set; } = [".upack"];
    public Version MinimumExtensionVersion { get; set; } = new(0, 0);
    public Func<ExtensionComponent, bool>? ComponentFilter { get; set; }
    public IReadOnlyList<Type> ExtensibleTypes { get; set; } = [];
}
