using System;

#nullable enable

namespace ConsoleMan;

/// <summary>
/// Console text with an optional foreground color.
/// </summary>
public readonly struct TextSpan(string? text, ConsoleColor? color = null)
{
    public string? Text { get; } = text;
    public ConsoleColor? Color { get; } = color;

    public static implicit operator TextSpan(string? text) => new(text);
}
