using System;

namespace Privobex.Documentation;

/// <summary>
/// AllowMultiple lets one class carry several tags.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class TagAttribute(string tag) : Attribute
{
    public string Tag { get; } = tag;
}
