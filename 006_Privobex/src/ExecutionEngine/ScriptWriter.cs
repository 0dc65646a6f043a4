#nullable enable
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Privobex.ExecutionEngine;

/// <summary>
/// Writes statements as OtterScript text, indenting block contents by four spaces per level.
/// </summary>
public sealed class ScriptWriter
{
    private readonly TextWriter writer;

    public ScriptWriter(TextWriter writer)
    {
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    public int Indent { get; set; }

    /// <summary>
    /// Writes text as it is, without indentation.
    /// </summary>
    public void Write(string text) => this.writer.Write(text);

    internal void WriteLine(string line)
    {
        // Empty lines get no indentation, so blank separators carry no trailing spaces.
        if (line.Length > 0)
            this.writer.Write(new string(' ', this.Indent * 4));
        this.writer.Write(line);
        this.writer.Write(Environment.NewLine);
    }

    internal void WriteComment(string? description)
    {
        if (string.IsNullOrEmpty(description))
            return;

        // Each description line becomes its own comment line; an empty line becomes a bare #.
        foreach (var line in Regex.Split(description, @"\r?\n"))
            this.WriteLine(line.Length == 0 ? "#" : "# " + line);
    }

    /// <summary>
    /// Writes a value as it is when the script syntax around it allows, otherwise in double quotes,
    /// or, when it has quotes or line breaks, between &gt;&gt; marks; the text inside either is
    /// kept as it is, so its own backtick escapes keep their meaning.
    /// </summary>
    internal static string FormatValue(string? value, ValueContext context)
    {
        value ??= string.Empty;
        if (!NeedsQuotes(value, context))
            return value;

        // Plain quotes are enough when the text has no quote or line feed, since nothing inside
        // needs escaping.
        if (!value.Contains('"') && !value.Contains('\n'))
            return "\"" + value + "\"";
        // The >> form keeps quotes and line breaks literally, but cannot hold >> itself.
        if (!value.Contains(">>"))
            return ">>" + value + ">>";

        // Last resort: double quotes, with each bare quote escaped by a backtick.
        var sb = new StringBuilder("\"");
        for (int i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // An existing backtick escape is copied as a pair, so its quote is not escaped twice;
            // a`"b stays a`"b.
            if (c == '`' && i + 1 < value.Length)
            {
                sb.Append(c).Append(value[++i]);
                continue;
            }

            if (c == '"')
                sb.Append('`');
            sb.Append(c);
        }

        return sb.Append('"').ToString();
    }

    private static bool NeedsQuotes(string value, ValueContext context)
    {
        // An empty value is written as nothing only in the positional context; other contexts
        // write "".
        if (value.Length == 0)
            return context != ValueContext.Positional;
        // Edge whitespace, a leading quote or a leading >> would change how the value is read, so
        // these need quotes.
        if (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1]) || value[0] == '"' || value.StartsWith(">>", StringComparison.Ordinal))
            return true;

        int depth = 0;
        for (int i = 0; i < value.Length; i++)
        {
            var c = value[i];
            switch (c)
            {
                case '`':
                    i++;
                    break;
                // Inside parentheses a quoted part is skipped whole; an unterminated one needs
                // quotes.
                case '"' when depth > 0:
                    i++;
                    while (i < value.Length && value[i] != '"')
                        i += value[i] == '`' ? 2 : 1;
                    if (i >= value.Length)
                        return true;
                    break;
                case ';':
                case '\r':
                case '\n':
                case '{':
                case '}':
                    return true;
                // # starts a comment only at the start or after whitespace, so a#b needs no
                // quotes.
                case '#' when i == 0 || char.IsWhiteSpace(value[i - 1]):
                    return true;
                case '(':
                    // In the positional context, a top-level ( at the start of a word needs
                    // quotes.
                    if (depth == 0 && context == ValueContext.Positional && (i == 0 || char.IsWhiteSpace(value[i - 1])))
                        return true;
                    depth++;
                    break;
                case ')':
                    // A ) with no matching ( needs quotes.
                    if (--depth < 0)
                        return true;
                    break;
                case ',' when depth == 0 && context == ValueContext.Argument:
                    return true;
                case '=' when context == ValueContext.Directive:
                case ',' when context == ValueContext.Directive && depth == 0:
                    return true;
                case '>' when context == ValueContext.Argument:
                    return true;
            }
        }

        // Unclosed parentheses need quotes, e.g. f(a.
        return depth != 0;
    }

    internal enum ValueContext
    {
        Positional,
        Argument,
        Directive,
        Block
    }
}
