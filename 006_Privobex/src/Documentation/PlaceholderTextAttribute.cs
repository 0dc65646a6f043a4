using System;

namespace Privobex.Documentation;

/// <summary>
/// Only on properties, and once per property, because AllowMultiple is off by default.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PlaceholderTextAttribute(string text) : Attribute
{
    public string Text { get; } = text;
}
