#nullable enable
using System.Reflection;

namespace Privobex.Extensibility;

public static class ScriptAliasExtensions
{
    /// <summary>
    /// Extension form of the static lookup; a null member gives null.
    /// </summary>
    public static ScriptAliasAttribute? GetPreferredScriptAlias(this MemberInfo? member) => ScriptAliasAttribute.GetPreferredScriptAlias(member);
}
