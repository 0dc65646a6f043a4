// Placeholder until the owner's type lands on main.
#nullable enable
using System;

namespace Privobex.Extensibility;

/// <summary>
/// The name by which OtterScript refers to a component or one of its properties. An element may have several aliases;
/// the first one not marked obsolete is the preferred one.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
public sealed class ScriptAliasAttribute : Attribute
{
    public ScriptAliasAttribute(string alias)
    {
        if (string.IsNullOrWhiteSpace(alias))
            throw new ArgumentNullException(nameof(alias));

        this.Alias = alias;
    }

    public string Alias { get; }
    public bool Obsolete { get; set; }
}
