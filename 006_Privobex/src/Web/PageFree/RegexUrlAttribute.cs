using System;

namespace Privobex.Web.PageFree;

/// <summary>
/// Serves a handler at every path that starts with the prefix and whose rest matches the pattern.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RegexUrlAttribute : Attribute
{
    public RegexUrlAttribute(string prefix, string pattern)
    {
        this.Prefix = prefix;
        this.Pattern = pattern;
    }

    public string Prefix { get; }
    public string Pattern { get; }
}
