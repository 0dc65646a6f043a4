#nullable enable
using System;

namespace Privobex.Documentation;

/// <summary>
/// A note shown in the documentation of the marked component, under <see cref="Heading"/> ("Note" when it is null).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
public sealed class NoteAttribute(string text) : Attribute
{
    public string Text { get; } = text;
    public string? Heading { get; set; }
}
