#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// OtterScript value text parsed into fragments. A whole value may be a list @(a, b), a map
/// %(k: v), a vector or map variable (@name, %name) or function (@Name(...)); any other text is
/// a string in which $name, ${name} and $Name(args) are replaced and a backtick escapes the next
/// character.
/// </summary>
public sealed class ProcessedString
{
    public ProcessedString(TextValueFragment value)
    {
        this.Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public TextValueFragment Value { get; }

    /// <summary>
    /// Null parses as empty text. The top level is not nested, so commas, quotes and surrounding
    /// spaces are kept as literal text.
    /// </summary>
    public static ProcessedString Parse(string? text) => new(new Parser(text ?? string.Empty).ParseValue(false));

    /// <summary>
    /// Anything other than a list or map becomes a literal, so its $ or @ text is escaped when
    /// written and not evaluated again.
    /// </summary>
    public static ProcessedString FromRuntimeValue(RuntimeValue value) => new(ToFragment(value));

    public ValueTask<RuntimeValue> EvaluateValueAsync(IVariableEvaluationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return this.Value.EvaluateAsync(context);
    }

    public override string ToString() => this.Value.ToString();

    private static TextValueFragment ToFragment(RuntimeValue value) => value.ValueType switch
    {
        RuntimeValueType.Vector => new ArrayTextValue(value.AsEnumerable().Select(ToFragment)),
        RuntimeValueType.Map => new MapTextValue(value.AsDictionary()!.Select(p => new KeyValuePair<string, TextValueFragment>(p.Key, ToFragment(p.Value)))),
        _ => new LiteralTextValue(value.AsString())
    };

    internal static string EscapeText(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '`' || c == '$' || (i == 0 && (c == '@' || c == '%')))
                sb.Append('`');
            sb.Append(c);
        }

        return sb.ToString();
    }

    internal static string EscapeListItem(string text) => FormatItem(new LiteralTextValue(text));

    /// <summary>
    /// Writes an item of a list, map or function call, quoting text that would otherwise be split
    /// or trimmed.
    /// </summary>
    internal static string FormatItem(TextValueFragment item)
    {
        var text = item.ToString();
        // Only literal or interpolated text is quoted, because lists, maps, variables and calls
        // already write delimited text. Inner quotes get a backtick, so `a"b` becomes "a`"b".
        // Empty text becomes "" so the item isn't lost.
        if (item is LiteralTextValue or InterpolatedTextValue && (text.Length == 0 || char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1]) || text.IndexOfAny([',', '(', ')', '"', ':']) >= 0))
            return "\"" + text.Replace("\"", "`\"") + "\"";
        return text;
    }

    /// <summary>
    /// Reads text from pos forward; each nested list, map or call gets its own Parser over the text
    /// inside its parentheses.
    /// </summary>
    private sealed class Parser(string text)
    {
        private int pos;

        /// <summary>
        /// Parses the text from the current position to the end; inside a list, map or call
        /// (nested) it stops at a comma or closing parenthesis at depth zero.
        /// </summary>
        public TextValueFragment ParseValue(bool nested)
        {
            int start = this.pos;
            int end = nested ? this.FindItemEnd() : text.Length;
            var item = text[start..end];
            this.pos = end;

            var trimmed = item.Trim();
            // Only list, map or call items can be quoted. The quotes are dropped and the content
            // is read as text, so "a, b" is one item that keeps its spaces.
            if (nested && trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
                return ParseInterpolated(trimmed[1..^1]);

            // A lone "@" or "%" is too short to be a list, map or variable, so it is read as text.
            if (trimmed.Length >= 2 && (trimmed[0] == '@' || trimmed[0] == '%'))
            {
                var type = trimmed[0] == '@' ? RuntimeValueType.Vector : RuntimeValueType.Map;
                if (trimmed[1] == '(')
                {
                    // The matching paren must be the last character: "@(a)b" throws and is not
                    // read as text.
                    if (MatchingParen(trimmed, 1) != trimmed.Length - 1)
                        throw new FormatException($"Invalid {(type == RuntimeValueType.Vector ? "list" : "map")} literal: {trimmed}");

                    var inner = new Parser(trimmed[2..^1]);
                    return type == RuntimeValueType.Vector ? new ArrayTextValue(inner.ParseItems()) : new MapTextValue(inner.ParseMapItems());
                }

                int nameEnd = ScanName(trimmed, 1);
                if (nameEnd > 1 && RuntimeVariableName.IsLegalVariableName(trimmed[1..nameEnd]))
                {
                    var name = new RuntimeVariableName(trimmed[1..nameEnd], type);
                    if (nameEnd == trimmed.Length)
                        return new VariableTextValue(name);
                    // A name followed by a paren group that ends the value is a call. Otherwise,
                    // as in "@list x", the value falls through to plain text.
                    if (trimmed[nameEnd] == '(' && MatchingParen(trimmed, nameEnd) == trimmed.Length - 1)
                        return new FunctionTextValue(name, new Parser(trimmed[(nameEnd + 1)..^1]).ParseItems());
                }
            }

            // Top-level text keeps its surrounding spaces; nested items are trimmed.
            return ParseInterpolated(nested ? trimmed : item);
        }

        /// <summary>
        /// Whitespace-only text gives no items, so "@()" and "@( )" are empty lists. "a," gives two
        /// items, the second one empty.
        /// </summary>
        private List<TextValueFragment> ParseItems()
        {
            var items = new List<TextValueFragment>();
            if (text.Trim().Length == 0)
                return items;

            while (true)
            {
                items.Add(this.ParseValue(true));
                if (this.pos >= text.Length)
                    return items;
                // Steps over the comma that ended the item.
                this.pos++;
            }
        }

        private List<KeyValuePair<string, TextValueFragment>> ParseMapItems()
        {
            var items = new List<KeyValuePair<string, TextValueFragment>>();
            if (text.Trim().Length == 0)
                return items;

            while (true)
            {
                // The key runs to the next colon, so a key can't hold ':'. It is trimmed, and the
                // value starts after the colon.
                int colon = text.IndexOf(':', this.pos);
                if (colon < 0)
                    throw new FormatException("Expected key: value in map literal.");

                var key = text[this.pos..colon].Trim();
                this.pos = colon + 1;
                items.Add(new(key, this.ParseValue(true)));
                if (this.pos >= text.Length)
                    return items;
                this.pos++;
            }
        }

        /// <summary>
        /// Returns the index of the first comma at depth zero outside quotes, or the text length
        /// when there is none.
        /// </summary>
        private int FindItemEnd()
        {
            int depth = 0;
            bool quoted = false;
            for (int i = this.pos; i < text.Length; i++)
            {
                var c = text[i];
                // A backtick skips the next character, so an escaped comma, paren or quote never
                // ends or nests an item. Inside quotes only the closing quote matters.
                if (c == '`')
                    i++;
                else if (c == '"')
                    quoted = !quoted;
                else if (quoted)
                    continue;
                else if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (c == ',' && depth == 0)
                    return i;
            }

            return text.Length;
        }

        /// <summary>
        /// Index of the paren that closes the one at open, or -1 when unbalanced. It uses the same
        /// quote and backtick rules: "(a(b))" from 0 gives 5.
        /// </summary>
        private static int MatchingParen(string s, int open)
        {
            int depth = 0;
            bool quoted = false;
            for (int i = open; i < s.Length; i++)
            {
                var c = s[i];
                if (c == '`')
                    i++;
                else if (c == '"')
                    quoted = !quoted;
                else if (quoted)
                    continue;
                else if (c == '(')
                    depth++;
                else if (c == ')' && --depth == 0)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns the end of a variable name starting at start; a dot or hyphen belongs to the
        /// name only when a name character follows it, so "$Name." ends before the dot.
        /// </summary>
        private static int ScanName(string s, int start)
        {
            int i = start;
            while (i < s.Length)
            {
                var c = s[i];
                // A dot or hyphen also can never be the first character of a name.
                if (char.IsLetterOrDigit(c) || c == '_')
                    i++;
                else if ((c == '.' || c == '-') && i > start && i + 1 < s.Length && (char.IsLetterOrDigit(s[i + 1]) || s[i + 1] == '_'))
                    i++;
                else
                    break;
            }

            return i;
        }

        private static TextValueFragment ParseInterpolated(string s)
        {
            var parts = new List<TextValueFragment>();
            var literal = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c == '`' && i + 1 < s.Length)
                {
                    // `n, `r and `t give newline, carriage return and tab; any other escaped
                    // character is kept as is. A backtick at the very end stays literal.
                    literal.Append(s[++i] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', var x => x });
                    continue;
                }

                // A trailing $, or a $ not followed by a legal name, stays literal text.
                if (c == '$' && i + 1 < s.Length)
                {
                    TextValueFragment? part = null;
                    int next = i;
                    if (s[i + 1] == '{')
                    {
                        int close = s.IndexOf('}', i + 2);
                        // IndexOf starts past the $, so close is either -1 or a real position. An
                        // unclosed or illegal ${...} is left as text.
                        if (close > 0 && RuntimeVariableName.IsLegalVariableName(s[(i + 2)..close]))
                        {
                            part = new VariableTextValue(new RuntimeVariableName(s[(i + 2)..close], RuntimeValueType.Scalar));
                            next = close;
                        }
                    }
                    else
                    {
                        int nameEnd = ScanName(s, i + 1);
                        if (nameEnd > i + 1 && RuntimeVariableName.IsLegalVariableName(s[(i + 1)..nameEnd]))
                        {
                            var name = new RuntimeVariableName(s[(i + 1)..nameEnd], RuntimeValueType.Scalar);
                            // An unmatched "(" after the name leaves a plain variable followed by
                            // literal text.
                            int close = nameEnd < s.Length && s[nameEnd] == '(' ? MatchingParen(s, nameEnd) : -1;
                            if (close > 0)
                            {
                                part = new FunctionTextValue(name, new Parser(s[(nameEnd + 1)..close]).ParseItems());
                                next = close;
                            }
                            else
                            {
                                part = new VariableTextValue(name);
                                // One before nameEnd, because the loop's i++ moves on to the first
                                // character after the name.
                                next = nameEnd - 1;
                            }
                        }
                    }

                    if (part != null)
                    {
                        if (literal.Length > 0)
                            parts.Add(new LiteralTextValue(literal.ToString()));
                        literal.Clear();
                        parts.Add(part);
                        i = next;
                        continue;
                    }
                }

                literal.Append(c);
            }

            // Empty input still yields one empty literal, so the result is never an
            // InterpolatedTextValue with no parts.
            if (literal.Length > 0 || parts.Count == 0)
                parts.Add(new LiteralTextValue(literal.ToString()));

            // A single part is returned as is, so "$a" gives a VariableTextValue, which lets a
            // whole-value variable keep its list or map value.
            return parts.Count == 1 ? parts[0] : new InterpolatedTextValue(parts);
        }
    }
}
