#nullable enable
using System;
using System.Linq;
using System.Reflection;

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

    public static ScriptAliasAttribute? GetPreferredScriptAlias(MemberInfo? member)
    {
        if (member == null)
            return null;

        var aliases = (ScriptAliasAttribute[])GetCustomAttributes(member, typeof(ScriptAliasAttribute), false);
        return aliases.FirstOrDefault(a => !a.Obsolete) ?? aliases.FirstOrDefault();
    }
}
