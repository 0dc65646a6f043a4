#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Parser;

/// <summary>
/// Compiles OtterScript text into statements.
/// </summary>
/// <remarks>
/// <code>
/// ##AH:Header                      leading lines: additional headers
/// # comment                        the description of the next statement
/// set [global] $x = value;         global $x = value;
/// Name positional (Arg: value, Out =&gt; $x);   Namespace::Name ...;   call Template (Arg: value);
/// Log-Information text;            await [token];  error;  fail;  throw [message];  warn;  force warn;  force normal;
/// break;  continue;  return;
/// { ... }   try { ... } catch { ... }   if a == b &amp;&amp; !c || (d != e) { ... } else [if ...] { ... }
/// for server|role|directory|... value { ... }   foreach $i in source { ... }   foreach server in source { ... }
/// with async = token, retry = 3, timeout = 60, lock = [!]token, flag = value, flag { ... }
/// module Name&lt;$a, @b = default, out $c&gt; { ... }
/// </code>
/// A value may be written in double quotes (a backtick escapes the next character) or, across
/// lines, between &gt;&gt; marks.
/// </remarks>
public static class Compiler
{
    public static ScriptProcessorOutput Compile(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The text is read as UTF-8 unless a byte order mark says otherwise. The stream is left
        // open for the caller.
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, leaveOpen: true);
        return CompileText(reader.ReadToEnd());
    }

    public static ScriptProcessorOutput Compile(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        return CompileText(reader.ReadToEnd());
    }

    public static ScriptProcessorOutput CompileText(string text)
    {
        // A null text compiles as an empty script.
        var parser = new ScriptParser(text ?? string.Empty);
        // Headers are read before the script and are returned even when parsing fails.
        var headers = parser.ReadHeaders();
        try
        {
            return new ScriptProcessorOutput(parser.ParseScript(), [], headers);
        }
        catch (ScriptSyntaxException ex)
        {
            // A syntax error reports the position it was raised at.
            return new ScriptProcessorOutput(null, [new ScriptErrorInfo(ScriptErrorLevel.Error, ex.Message, parser.GetLocation(ex.Position))], headers);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // Argument and format errors from constructors, such as a duplicate module parameter,
            // are reported at the point where the parser stopped.
            return new ScriptProcessorOutput(null, [new ScriptErrorInfo(ScriptErrorLevel.Error, ex.Message, parser.GetLocation(parser.Position))], headers);
        }
    }

    private sealed class ScriptSyntaxException(string message, int position) : Exception(message)
    {
        /// <summary>
        /// This is an offset into the text; GetLocation turns it into a line and column.
        /// </summary>
        public int Position { get; } = position;
    }

    private sealed class ScriptParser(string text)
    {
        private int pos;

        public int Position => this.pos;

        public ScriptLocation GetLocation(int position)
        {
            position = Math.Min(position, text.Length);
            int line = 1, lineStart = 0;
            for (int i = 0; i < position; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                    lineStart = i + 1;
                }
            }

            return new ScriptLocation(line, position - lineStart + 1);
        }

        public List<string> ReadHeaders()
        {
            var headers = new List<string>();
            while (true)
            {
                int lineStart = this.pos;
                while (this.pos < text.Length && char.IsWhiteSpace(text[this.pos]))
                    this.pos++;

                // The first line that does not start with ##AH: ends the headers. The position
                // goes back to that line's start, so its comments remain for the script.
                if (string.CompareOrdinal(text, this.pos, "##AH:", 0, 5) != 0)
                {
                    this.pos = lineStart;
                    return headers;
                }

                int end = text.IndexOf('\n', this.pos);
                if (end < 0)
                    end = text.Length;
                // The header text is trimmed, which also drops a trailing \r.
                headers.Add(text[(this.pos + 5)..end].Trim());
                // The next pass skips the line feed as whitespace.
                this.pos = end;
            }
        }

        public ScopedStatementBlock ParseScript()
        {
            var block = this.ParseStatements();
            // Trailing whitespace and comments are allowed. Anything else, such as a stray }, is
            // an error.
            this.SkipTrivia(out _);
            if (this.pos < text.Length)
                throw this.Error("Unexpected '" + text[this.pos] + "'.");
            return block;
        }

        private ScopedStatementBlock ParseBlock()
        {
            this.Expect('{');
            var block = this.ParseStatements();
            this.Expect('}');
            return block;
        }

        private ScopedStatementBlock ParseStatements()
        {
            var statements = new List<Statement>();
            var templates = new List<NamedTemplate>();
            while (true)
            {
                this.SkipTrivia(out var description);
                // The } is left unconsumed. ParseBlock expects it, and at top level ParseScript
                // rejects it.
                if (this.pos >= text.Length || text[this.pos] == '}')
                    return new ScopedStatementBlock(statements, templates);

                var word = this.PeekWord();
                // module and template are the same keyword. A comment above one is read and then
                // dropped.
                if (word.Equals("module", StringComparison.OrdinalIgnoreCase) || word.Equals("template", StringComparison.OrdinalIgnoreCase))
                {
                    this.pos += word.Length;
                    templates.Add(this.ParseTemplate());
                    continue;
                }

                var statement = this.ParseStatement();
                // Comment lines directly above a statement become its description.
                statement.Description = description;
                statements.Add(statement);
            }
        }

        private Statement ParseStatement()
        {
            if (this.Peek() == '{')
                return new AnonymousBlockStatement(this.ParseBlock());

            int start = this.pos;
            var word = this.ReadWord();
            if (word.Length == 0)
                throw this.Error("Expected a statement.");

            // Keywords ignore case.
            switch (word.ToLowerInvariant())
            {
                case "set":
                {
                    var mode = this.TryKeyword("global") ? VariableAssignmentMode.Global : VariableAssignmentMode.Local;
                    var name = this.ReadVariableName();
                    this.Expect('=');
                    return new AssignVariableStatement(name, this.ReadEndValue(), mode);
                }
                case "global":
                {
                    var name = this.ReadVariableName();
                    // global $x; declares the variable without a value.
                    string? value = null;
                    if (this.Peek() == '=')
                    {
                        this.pos++;
                        value = this.ReadEndValue();
                    }
                    else
                    {
                        this.Expect(';');
                    }
                    return new DeclareGlobalStatement(name, value);
                }
                case "if":
                    return this.ParseIf();
                case "for":
                {
                    var contextType = this.ReadWord();
                    if (contextType.Length == 0)
                        throw this.Error("Expected a context type after for.");
                    var value = this.ReadValue(Terminators.Block);
                    // An empty value is stored as null, as in for server { ... }.
                    return new SetContextStatement(contextType, value.Length == 0 ? null : value, this.ParseBlock());
                }
                case "foreach":
                {
                    this.SkipTrivia(out _);
                    var sigil = this.Peek();
                    // A sigil means a variable loop. Otherwise the word is a context type, as in
                    // foreach server in source.
                    RuntimeVariableName? variable = sigil is '$' or '@' or '%' ? this.ReadVariableName() : null;
                    var contextType = variable == null ? this.ReadWord() : null;
                    if (!this.TryKeyword("in"))
                        throw this.Error("Expected in.");
                    var source = this.ReadValue(Terminators.Block);
                    var body = this.ParseBlock();
                    return variable != null ? new IterationBlockStatement(variable, source, body) : new ContextIterationStatement(contextType!, source, body);
                }
                case "with":
                    return this.ParseDirective();
                case "try":
                {
                    var body = this.ParseBlock();
                    if (!this.TryKeyword("catch"))
                        throw this.Error("Expected catch.");
                    return new TryStatement(body, this.ParseBlock());
                }
                case "call":
                {
                    var name = this.ReadWord();
                    // The argument list is optional, so call Name; passes no arguments.
                    var (arguments, outArguments) = this.Peek() == '(' ? this.ParseArguments() : ([], []);
                    this.Expect(';');
                    return new CallTemplateStatement(QualifiedName.Parse(name), arguments, outArguments);
                }
                case "await":
                {
                    var token = this.ReadEndValue();
                    return new AwaitStatement(token);
                }
                case "throw":
                {
                    var message = this.ReadEndValue();
                    return new ThrowStatement(message);
                }
                case "force":
                {
                    var what = this.ReadWord().ToLowerInvariant();
                    this.Expect(';');
                    return what switch
                    {
                        "warn" => new WarnStatement(true),
                        "normal" => new NormalStatement(),
                        _ => throw this.Error("Expected force warn or force normal.")
                    };
                }
                // These keywords count only when ; follows them directly. Otherwise the word goes
                // on to be read as an operation name.
                case "error" when this.Peek() == ';':
                    this.pos++;
                    return new ErrorStatement();
                case "fail" when this.Peek() == ';':
                    this.pos++;
                    return new FailStatement();
                case "warn" when this.Peek() == ';':
                    this.pos++;
                    return new WarnStatement();
                case "break" when this.Peek() == ';':
                    this.pos++;
                    return new BreakStatement();
                case "continue" when this.Peek() == ';':
                    this.pos++;
                    return new ContinueStatement();
                case "return" when this.Peek() == ';':
                    this.pos++;
                    return new ReturnStatement();
            }

            // The error points at the start of the word, not where reading stopped.
            var actionName = QualifiedName.TryParse(word) ?? throw new ScriptSyntaxException($"\"{word}\" is not a valid operation name.", start);
            string? positional = null;
            this.SkipSpaces();
            // A positional value is read only when neither ( nor ; comes next.
            if (this.Peek() is not ('(' or ';'))
                positional = this.ReadValue(Terminators.Positional);

            // Only an unqualified Log-Level with no argument list becomes a LogStatement.
            // IsDefined rejects numeric names such as Log-10, which TryParse alone would accept.
            if (actionName.Namespace == null && actionName.Name.StartsWith("Log-", StringComparison.OrdinalIgnoreCase)
                && Enum.TryParse<LogLevel>(actionName.Name[4..], true, out var level) && Enum.IsDefined(level) && this.Peek() == ';')
            {
                this.pos++;
                return new LogStatement(level, positional);
            }

            var (args, outArgs) = this.Peek() == '(' ? this.ParseArguments() : ([], []);
            this.Expect(';');
            return new ActionStatement(actionName, args, positional == null ? [] : [positional], outArgs);
        }

        private PredicateStatement ParseIf()
        {
            var predicate = this.ParseOr();
            var trueStatements = this.ParseBlock();
            ScopedStatementBlock? falseStatements = null;
            if (this.TryKeyword("else"))
            {
                // else if is held as a block containing one nested if statement.
                falseStatements = this.TryKeyword("if")
                    ? new ScopedStatementBlock(this.ParseIf())
                    : this.ParseBlock();
            }

            return new PredicateStatement(predicate, trueStatements, falseStatements);
        }

        private Predicate ParseOr()
        {
            // && binds tighter than ||, so a || b && c parses as a || (b && c).
            var items = new List<Predicate> { this.ParseAnd() };
            while (this.TryOperator("||"))
                items.Add(this.ParseAnd());
            return items.Count == 1 ? items[0] : new OrPredicate(items);
        }

        private Predicate ParseAnd()
        {
            var items = new List<Predicate> { this.ParseUnary() };
            while (this.TryOperator("&&"))
                items.Add(this.ParseUnary());
            return items.Count == 1 ? items[0] : new AndPredicate(items);
        }

        private Predicate ParseUnary()
        {
            this.SkipTrivia(out _);
            // A ! followed by = is the != operator, not a negation.
            if (this.Peek() == '!' && !this.At("!="))
            {
                this.pos++;
                return new NotPredicate(this.ParseUnary());
            }

            if (this.Peek() == '(')
            {
                this.pos++;
                var inner = this.ParseOr();
                this.Expect(')');
                return inner;
            }

            var left = this.ReadOperand();
            if (this.TryOperator("=="))
                return new EqualityPredicate(left, this.ReadOperand());
            if (this.TryOperator("!="))
                return new InequalityPredicate(left, this.ReadOperand());
            // A bare operand becomes a truth test of its value.
            return new TruePredicate(left);
        }

        private string ReadOperand()
        {
            this.SkipTrivia(out _);
            if (this.Peek() == '"')
                return this.ReadQuoted();

            int start = this.pos;
            while (this.pos < text.Length)
            {
                var c = text[this.pos];
                // A backtick keeps the next character in the operand, e.g. `) does not end it.
                if (c == '`' && this.pos + 1 < text.Length)
                {
                    this.pos += 2;
                }
                else if (c == '(' && this.pos > start)
                {
                    this.SkipParens();
                }
                else if (char.IsWhiteSpace(c) || c is '(' or ')' or '{' or '}' or '!' or '=' or '&' or '|' or ';')
                {
                    break;
                }
                else
                {
                    this.pos++;
                }
            }

            if (this.pos == start)
                throw this.Error("Expected a value.");
            return text[start..this.pos];
        }

        private ExecutionDirectiveStatement ParseDirective()
        {
            var directive = new ExecutionDirective();
            // Directives run up to the body's {. Peek returns \0 at the end of the text, so the
            // loop ends on the empty-name error.
            while (this.Peek() != '{')
            {
                var name = this.ReadWord();
                if (name.Length == 0)
                    throw this.Error("Expected a directive.");

                string? value = null;
                if (this.Peek() == '=')
                {
                    this.pos++;
                    value = this.ReadValue(Terminators.Directive);
                }

                switch (name.ToLowerInvariant())
                {
                    case "async":
                        directive.Asynchronous = true;
                        // async and async = "" both leave the token null.
                        directive.AsyncToken = string.IsNullOrEmpty(value) ? null : value;
                        break;
                    case "retry":
                        directive.RetryCount = this.ParseNumber(value);
                        break;
                    case "timeout":
                        // Only whole, non-negative seconds get here, because ParseNumber rejects
                        // anything else.
                        directive.Timeout = TimeSpan.FromSeconds(this.ParseNumber(value));
                        break;
                    case "lock":
                        directive.Exclusive = true;
                        directive.ExclusiveToken = string.IsNullOrEmpty(value) ? null : value;
                        break;
                    default:
                        // Unknown names become flags. A flag written without = stores null, and a
                        // repeated name keeps its last value.
                        directive.Flags[name] = value;
                        break;
                }

                // The comma is optional, so with a b { } reads two flags.
                if (this.Peek() == ',')
                    this.pos++;
            }

            return new ExecutionDirectiveStatement(this.ParseBlock(), directive);
        }

        private int ParseNumber(string? value)
        {
            // Signs parse but negatives are rejected, e.g. retry = -1 fails, and so does timeout =
            // 1.5.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 0)
                throw this.Error($"Expected a number instead of \"{value}\".");
            return number;
        }

        private NamedTemplate ParseTemplate()
        {
            var name = this.ReadWord();
            var parameters = new List<TemplateArgumentInfo>();
            this.Expect('<');
            while (this.Peek() != '>')
            {
                // An out parameter takes no default value.
                bool isOut = this.TryKeyword("out");
                var variable = this.ReadVariableName();
                if (isOut)
                {
                    parameters.Add(new TemplateArgumentInfo(variable, true));
                }
                else if (this.Peek() == '=')
                {
                    this.pos++;
                    parameters.Add(new TemplateArgumentInfo(variable, this.ReadValue(Terminators.Parameter)));
                }
                else
                {
                    parameters.Add(new TemplateArgumentInfo(variable, null));
                }

                if (this.Peek() == ',')
                    this.pos++;
                else if (this.Peek() != '>')
                    throw this.Error("Expected , or >.");
            }

            // This consumes the > that Peek found, after any trivia.
            this.pos++;
            return new NamedTemplate(name, parameters, this.ParseBlock());
        }

        private (List<KeyValuePair<string, string>>, List<KeyValuePair<string, RuntimeVariableName>>) ParseArguments()
        {
            var arguments = new List<KeyValuePair<string, string>>();
            var outArguments = new List<KeyValuePair<string, RuntimeVariableName>>();
            this.Expect('(');
            while (this.Peek() != ')')
            {
                var name = this.ReadWord();
                if (name.Length == 0)
                    throw this.Error("Expected an argument name.");

                // Name => $var binds an output, while Name: value passes an input.
                if (this.TryOperator("=>"))
                {
                    outArguments.Add(new(name, this.ReadVariableName()));
                }
                else
                {
                    this.Expect(':');
                    arguments.Add(new(name, this.ReadValue(Terminators.Argument)));
                }

                // The comma is optional between arguments.
                if (this.Peek() == ',')
                    this.pos++;
            }

            // This consumes the ) that Peek found. At the end of the text the loop fails on the
            // empty-name error instead.
            this.pos++;
            return (arguments, outArguments);
        }

        private RuntimeVariableName ReadVariableName()
        {
            this.SkipTrivia(out _);
            int start = this.pos;
            if (this.pos < text.Length && text[this.pos] is '$' or '@' or '%')
                this.pos++;
            if (this.pos < text.Length && text[this.pos] == '{')
            {
                // ${name} reads up to the next }. If there is none, the rest of the text is taken
                // and TryParse decides.
                int close = text.IndexOf('}', this.pos);
                this.pos = close < 0 ? text.Length : close + 1;
            }
            else
            {
                while (this.pos < text.Length && RuntimeVariableName.IsNameChar(text[this.pos]))
                    this.pos++;
            }

            return RuntimeVariableName.TryParse(text[start..this.pos]) ?? throw new ScriptSyntaxException("Expected a variable name ($name, @name or %name).", start);
        }

        /// <summary>
        /// Reads a value that ends the statement, and the semicolon after it.
        /// </summary>
        private string ReadEndValue()
        {
            var value = this.ReadValue(Terminators.End);
            this.Expect(';');
            return value;
        }

        /// <summary>
        /// Reads a value and checks that its list and map literals are well formed.
        /// </summary>
        private string ReadValue(Terminators terminators)
        {
            int start = this.pos;
            var value = this.ReadRawValue(terminators);
            try
            {
                // The parse is only a check. The raw text is returned, not the parse result.
                ProcessedString.Parse(value);
            }
            catch (FormatException ex)
            {
                // The error points at the start of the value, not inside it.
                throw new ScriptSyntaxException(ex.Message, start);
            }

            return value;
        }

        private string ReadRawValue(Terminators terminators)
        {
            this.SkipSpaces();
            if (terminators != Terminators.Positional)
            {
                while (this.pos < text.Length && char.IsWhiteSpace(text[this.pos]))
                    this.pos++;
            }

            if (this.Peek() == '"')
                return this.ReadQuoted();

            // The value spans lines up to the next >>. Extra > characters after it belong to the
            // content: >>a>>>> gives a>>.
            if (this.At(">>"))
            {
                int close = text.IndexOf(">>", this.pos + 2, StringComparison.Ordinal);
                if (close < 0)
                    throw this.Error("Unterminated >> value.");
                while (close + 2 < text.Length && text[close + 2] == '>')
                    close++;
                var content = text[(this.pos + 2)..close];
                this.pos = close + 2;
                return content;
            }

            int start = this.pos;
            int depth = 0;
            while (this.pos < text.Length)
            {
                var c = text[this.pos];
                if (c == '`' && this.pos + 1 < text.Length)
                {
                    this.pos += 2;
                    continue;
                }

                // A quoted part inside parentheses is read whole, so a terminator inside the
                // string does not end the value.
                if (c == '"' && depth > 0)
                {
                    this.ReadQuoted();
                    continue;
                }

                // Terminators count only outside parentheses. The exception is ;, which still ends
                // End and Positional values inside an unclosed (.
                if ((depth == 0 || (c == ';' && terminators is Terminators.End or Terminators.Positional)) && this.IsTerminator(c, start, terminators))
                    break;

                if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;

                this.pos++;
            }

            // The value is trimmed, so spaces before the terminator are dropped.
            return text[start..this.pos].Trim();
        }

        private bool IsTerminator(char c, int start, Terminators terminators)
        {
            switch (terminators)
            {
                case Terminators.End:
                    return c == ';';
                case Terminators.Positional:
                    // A ( ends a positional value only at its start or after whitespace. So f(x)
                    // stays in the value, while "text (Arg: 1)" starts the argument list.
                    return c == ';' || (c == '(' && (this.pos == start || char.IsWhiteSpace(text[this.pos - 1])));
                case Terminators.Argument:
                    // A # starts a comment only after whitespace, so a#b stays one value. A line
                    // break also ends an argument.
                    return c is ',' or ')' or '\n' || (c == '#' && this.pos > start && char.IsWhiteSpace(text[this.pos - 1]));
                case Terminators.Parameter:
                    return c is ',' or '>';
                case Terminators.Directive:
                    return c is ',' or '{' or '\n';
                default:
                    // A Block value ends at the body's { or at the end of the line.
                    return c is '{' or '\n';
            }
        }

        /// <summary>
        /// Reads a double-quoted value and returns its content; backtick escapes are kept for the
        /// value's own parsing.
        /// </summary>
        private string ReadQuoted()
        {
            // The content starts after the opening quote.
            int start = ++this.pos;
            while (this.pos < text.Length && text[this.pos] != '"')
                this.pos += text[this.pos] == '`' ? 2 : 1;

            if (this.pos >= text.Length)
                throw new ScriptSyntaxException("Unterminated string.", start - 1);

            // Only the content between the quotes is returned; the position moves past the closing
            // quote.
            return text[start..this.pos++];
        }

        private void SkipParens()
        {
            // This is called at a (, which the first pass counts. It returns just after the
            // matching ).
            int depth = 0;
            while (this.pos < text.Length)
            {
                var c = text[this.pos];
                if (c == '`')
                {
                    this.pos += 2;
                    continue;
                }
                if (c == '"')
                {
                    this.ReadQuoted();
                    continue;
                }

                this.pos++;
                if (c == '(')
                    depth++;
                else if (c == ')' && --depth == 0)
                    return;
            }

            throw this.Error("Missing ).");
        }

        private string PeekWord()
        {
            int start = this.pos;
            var word = this.ReadWord();
            this.pos = start;
            return word;
        }

        private string ReadWord()
        {
            this.SkipTrivia(out _);
            int start = this.pos;
            while (this.pos < text.Length)
            {
                var c = text[this.pos];
                // :: is kept inside a word, so Namespace::Name reads as one word. A single : ends
                // the word, as in Arg: value.
                if (char.IsLetterOrDigit(c) || c is '_' or '-' or '.' or '/' or '\\')
                    this.pos++;
                else if (c == ':' && this.pos + 1 < text.Length && text[this.pos + 1] == ':')
                    this.pos += 2;
                else
                    break;
            }

            return text[start..this.pos];
        }

        private bool TryKeyword(string keyword)
        {
            int start = this.pos;
            if (this.ReadWord().Equals(keyword, StringComparison.OrdinalIgnoreCase))
                return true;

            this.pos = start;
            return false;
        }

        private bool TryOperator(string op)
        {
            this.SkipTrivia(out _);
            if (!this.At(op))
                return false;

            this.pos += op.Length;
            return true;
        }

        private bool At(string s) => string.CompareOrdinal(text, this.pos, s, 0, s.Length) == 0;

        private char Peek()
        {
            // Peek skips whitespace and comments, so every check that uses it may cross lines.
            this.SkipTrivia(out _);
            return this.pos < text.Length ? text[this.pos] : '\0';
        }

        private void Expect(char c)
        {
            if (this.Peek() != c)
                throw this.Error(this.pos < text.Length ? $"Expected '{c}' instead of '{text[this.pos]}'." : $"Expected '{c}' at the end of the script.");
            this.pos++;
        }

        private void SkipSpaces()
        {
            // Unlike SkipTrivia, this does not skip line feeds.
            while (this.pos < text.Length && text[this.pos] is ' ' or '\t' or '\r')
                this.pos++;
        }

        /// <summary>
        /// Skips whitespace and comment lines; the comments read are returned as a description.
        /// </summary>
        private void SkipTrivia(out string? comments)
        {
            comments = null;
            var lines = new List<string>();
            while (this.pos < text.Length)
            {
                var c = text[this.pos];
                if (char.IsWhiteSpace(c))
                {
                    this.pos++;
                }
                else if (c == '#')
                {
                    int end = text.IndexOf('\n', this.pos);
                    if (end < 0)
                        end = text.Length;
                    var line = text[(this.pos + 1)..end].TrimEnd();
                    // One space after # is dropped, e.g. "#  x" gives " x".
                    lines.Add(line.StartsWith(' ') ? line[1..] : line);
                    this.pos = end;
                }
                else
                {
                    break;
                }
            }

            // Blank lines between comment lines do not split them; all the lines join into one
            // description.
            if (lines.Count > 0)
                comments = string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The error points at the current position.
        /// </summary>
        private ScriptSyntaxException Error(string message) => new(message, this.pos);

        private enum Terminators
        {
            End,
            Positional,
            Argument,
            Parameter,
            Directive,
            Block
        }
    }
}
