#nullable enable
using System;

namespace Privobex.ExecutionEngine;

/// <summary>
/// A variable or function name with its type, written with a sigil: $name, @name or %name.
/// Names compare ignoring case.
/// </summary>
public sealed class RuntimeVariableName : IEquatable<RuntimeVariableName>
{
    public RuntimeVariableName(string name, RuntimeValueType type)
    {
        if (!IsLegalVariableName(name))
            throw new ArgumentException($"\"{name}\" is not a valid variable name.", nameof(name));

        this.Name = name;
        this.Type = type;
    }

    public string Name { get; }
    public RuntimeValueType Type { get; }

    internal static char GetSigil(RuntimeValueType type) => type switch
    {
        RuntimeValueType.Vector => '@',
        RuntimeValueType.Map => '%',
        _ => '$'
    };
    internal static RuntimeValueType? GetValueType(char sigil) => sigil switch
    {
        '$' => RuntimeValueType.Scalar,
        '@' => RuntimeValueType.Vector,
        '%' => RuntimeValueType.Map,
        _ => null
    };

    /// <summary>
    /// Legal names have 1 to 50 letters, digits, spaces, dots, underscores or dashes, and no
    /// leading or trailing space. A name with a space is written ${name}.
    /// </summary>
    public static bool IsLegalVariableName(string? name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 50 || name[0] == ' ' || name[^1] == ' ')
            return false;

        foreach (var c in name)
        {
            if (!IsNameChar(c) && c != ' ')
                return false;
        }

        return true;
    }
    internal static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.';

    public static RuntimeVariableName Parse(string text) => TryParse(text) ?? throw new FormatException($"\"{text}\" is not a valid variable name; expected $name, @name or %name.");

    public static RuntimeVariableName? TryParse(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Length < 2)
            return null;

        var type = GetValueType(text[0]);
        var name = text[1..];
        // Allows the ${name} form.
        if (name.Length > 2 && name[0] == '{' && name[^1] == '}')
            name = name[1..^1];

        return type != null && IsLegalVariableName(name) ? new RuntimeVariableName(name, type.Value) : null;
    }

    /// <summary>
    /// Like <see cref="Parse"/>, but a name without a sigil names a scalar, so "Name" is read as
    /// "$Name".
    /// </summary>
    internal static RuntimeVariableName ParseTarget(string text)
    {
        text = text?.Trim() ?? throw new ArgumentNullException(nameof(text));
        return TryParse(text) ?? new RuntimeVariableName(text, RuntimeValueType.Scalar);
    }

    public bool Equals(RuntimeVariableName? other) => other is not null && this.Type == other.Type && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => this.Equals(obj as RuntimeVariableName);
    public override int GetHashCode() => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name), this.Type);
    public override string ToString() => this.Name.Contains(' ') ? GetSigil(this.Type) + "{" + this.Name + "}" : GetSigil(this.Type) + this.Name;
}
