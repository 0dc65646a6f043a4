using System;

namespace Privobex.Documentation;

/// <summary>
/// AllowMultiple lets one class carry several examples.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ExampleAttribute(string text) : Attribute
{
    public string Text { get; } = text;
}
