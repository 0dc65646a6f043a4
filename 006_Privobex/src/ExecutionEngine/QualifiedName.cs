#nullable enable
using System;

namespace Privobex.ExecutionEngine;

/// <summary>
/// An operation or template name with an optional namespace, written Namespace::Name.
/// </summary>
public sealed class QualifiedName
{
    public QualifiedName(string name, string? @namespace = null)
    {
        // A blank or whitespace-only name throws ArgumentNullException even when the string itself
        // is not null.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentNullException(nameof(name));

        this.Name = name;
        // An empty namespace is stored as null, so FullName never starts with ::.
        this.Namespace = string.IsNullOrEmpty(@namespace) ? null : @namespace;
    }

    public string Name { get; }
    public string? Namespace { get; }
    public string FullName => this.Namespace == null ? this.Name : this.Namespace + "::" + this.Name;

    public static QualifiedName Parse(string text) => TryParse(text) ?? throw new FormatException($"\"{text}\" is not a valid name.");

    public static QualifiedName? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        text = text.Trim();
        // Splits at the first ::; a second :: stays in the name part and fails IsValidPart, since
        // : is not allowed.
        var index = text.IndexOf("::", StringComparison.Ordinal);
        if (index < 0)
            return IsValidPart(text) ? new QualifiedName(text) : null;

        var ns = text[..index];
        var name = text[(index + 2)..];
        return IsValidPart(ns) && IsValidPart(name) ? new QualifiedName(name, ns) : null;
    }

    private static bool IsValidPart(string part)
    {
        if (part.Length == 0)
            return false;

        foreach (var c in part)
        {
            // Allows letters, digits, _ - . / and \; any whitespace inside a part rejects it.
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.' && c != '/' && c != '\\')
                return false;
        }

        return true;
    }

    public override string ToString() => this.FullName;
}
