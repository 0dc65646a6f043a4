/*
 * Converts plan statements from the execution engine into a flat, JSON-serializable editor model
 * and back again. FromStatement picks a per-type FromDynamicStatement overload at runtime, which
 * copies that type's fields, turns nested blocks into child models and builds HTML descriptions.
 * FromStatement then splits the statement's own Description text into short and long parts.
 * ToStatement chooses a per-type builder by the StatementType string, rebuilds child blocks by
 * calling ToStatement on each child, and then writes one description field back onto the result.
 * The nested DicConverter stores string dictionaries in JSON as arrays of single-property objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine;
using Privobex.Otter.Extensibility.Operations;
using Privobex.Documentation;
using Newtonsoft.Json;
using Privobex.Otter.Extensions;

namespace Privobex.Otter.WebApplication.Pages.Plans.Editor
{
    /// <summary>
    /// One object carries the fields of every statement type handled here; StatementType decides
    /// which of them ToStatement reads and which a FromDynamicStatement overload fills, and the
    /// rest stay at their defaults.
    /// </summary>
    public class TsStatement
    {
        /// <summary>
        /// Must exactly match one of the case labels in ToStatement, or the conversion back throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public string StatementType { get; set; }
        public string ShortDescription { get; set; }
        public string LongDescription { get; set; }
        public string AdditionalComments { get; set; }
        /// <summary>
        /// Child statements for block-style types; GetScopedStatementBlock uses this as its default
        /// source.
        /// </summary>
        public IEnumerable<TsStatement> Body { get; set; }
        /// <summary>
        /// Holds the false branch for predicate statements and the error handler for try
        /// statements.
        /// </summary>
        public IEnumerable<TsStatement> AltBody { get; set; }

        /// <summary>
        /// Entry point for converting an engine statement, called recursively for nested blocks
        /// through GetTsStatements.
        /// </summary>
        public static TsStatement FromStatement(Statement statement)
        {
            // The dynamic cast makes the runtime choose the FromDynamicStatement overload for the
            // statement's concrete type; a type with no matching overload fails at runtime binding
            // instead of at compile time.
            var ret = (TsStatement)FromDynamicStatement((dynamic)statement);
            if (!string.IsNullOrWhiteSpace(statement.Description))
            {
                // Overloads that set no ShortDescription, such as anonymous blocks, predicates and
                // throw statements, get their short text from the stored Description.
                if (string.IsNullOrEmpty(ret.ShortDescription))
                {
                    // Only a carriage return splits the text; a description using bare line feeds
                    // stays whole in ShortDescription.
                    int i = statement.Description.IndexOf('\r');
                    if (i == -1)
                    {
                        ret.ShortDescription = statement.Description.Trim();
                    }
                    else
                    {
                        ret.ShortDescription = statement.Description.Substring(0, i).Trim();
                        i++;
                        // Example: for "Deploy\r\n\r\nDetails" the short part is "Deploy", i
                        // becomes 7 (a line feed), and Substring(7).Trim() gives "Details". For
                        // "Deploy\r" i reaches the end and no long part is set.
                        if (i < statement.Description.Length)
                        {
                            // Two carriage returns in a row skip the second one as well, so the
                            // long part starts after both.
                            if (statement.Description[i] == '\r')
                            {
                                ret.LongDescription = statement.Description.Substring(i + 1).Trim();
                            }
                            else
                            {
                                ret.LongDescription = statement.Description.Substring(i).Trim();
                            }
                        }

                    }
                }
                else
                {
                    // The untrimmed description replaces whatever LongDescription the overload
                    // built, such as the argument list for template calls or the operation's long
                    // text for actions.
                    ret.LongDescription = statement.Description;
                }
            }

            return ret;
        }
        /// <summary>
        /// Inverse of FromStatement; nested Body and AltBody models are converted recursively, so
        /// an invalid StatementType anywhere in the tree throws from the outermost call.
        /// </summary>
        public Statement ToStatement()
        {
            Statement statement;
            switch (this.StatementType)
            {
	            case "ActionStatement":
                    statement = ToActionStatement();
                    break;
	            case "AnonymousBlockStatement":
                    statement = ToAnonymousBlockStatement();
                    break;
	            case "AssignVariableStatement":
                    statement = ToAssignVariableStatement();
                    break;
	            case "AwaitStatement":
                    statement = ToAwaitStatement();
                    break;
	            case "CallTemplateStatement":
                    statement = ToCallTemplateStatement();
                    break;
                case "ContextIterationStatement":
                    statement = ToContextIterationStatement();
                    break;
                case "ErrorStatement":
                    statement = ToErrorStatement();
                    break;
	            case "ExecutionDirectiveStatement":
                    statement = ToExecutionDirectiveStatement();
                    break;
	            case "FailStatement":
                    statement = ToFailStatement();
                    break;
	            case "IterationBlockStatement":
                    statement = ToIterationBlockStatement();
                    break;
	            case "PredicateStatement":
                    statement = ToPredicateStatement();
                    break;
                case "SetContextStatement":
                    statement = ToSetContextStatement();
                    break;
                case "ThrowStatement":
                    statement = ToThrowStatement();
                    break;
	            case "TryStatement":
                    statement = ToTryStatement();
                    break;
	            case "WarnStatement":
                    statement = ToWarnStatement();
                    break;
                case "LogStatement":
                    statement = ToLogStatement();
                    break;
                default:
                    // Unknown or null statement types throw, naming StatementType as the
                    // parameter.
                    throw new ArgumentOutOfRangeException("StatementType");
            }

            // ToPredicateStatement can also return an AnonymousBlockStatement, which this branch
            // catches too. Short and long text are joined with Environment.NewLine, mirroring the
            // split in FromStatement; for example "Deploy" and "Details" become "Deploy" + newline
            // + "Details".
            if (statement is AnonymousBlockStatement || statement is PredicateStatement)
            {
                var desc = Environment.NewLine;
                // With only a LongDescription, desc is a newline followed by the long text, and
                // Trim leaves just the long text; FromStatement later reads that back as
                // ShortDescription.
                if (!string.IsNullOrEmpty(this.ShortDescription))
                    desc = this.ShortDescription + Environment.NewLine;
                if (!string.IsNullOrEmpty(this.LongDescription))
                    desc += this.LongDescription;
                // When both parts are empty, desc is only a newline and the Description is left
                // unset.
                if (!string.IsNullOrWhiteSpace(desc))
                    statement.Description = desc.Trim();
            }
            else if (statement is ActionStatement || statement is CallTemplateStatement)
            {
                // Short and long descriptions for these types are generated HTML, so only the
                // user's AdditionalComments are stored.
                statement.Description = this.AdditionalComments;
            }
            else
            {
                // For the remaining types the generated ShortDescription is dropped and only
                // LongDescription is stored.
                statement.Description = this.LongDescription;
            }

            return statement;
        }

        /// <summary>
        /// Builds an engine block from editor children, converting each one through ToStatement.
        /// </summary>
        private ScopedStatementBlock GetScopedStatementBlock(IEnumerable<TsStatement> statements = null)
        {
            // A null argument falls back to Body, so a caller that wants an empty AltBody block
            // must pass an empty sequence rather than null, as ToTryStatement does.
            statements =statements ?? this.Body ?? Enumerable.Empty<TsStatement>();
            return new ScopedStatementBlock(
                statements.Select(s => s.ToStatement())
            );
        }
        /// <summary>
        /// A missing block or a missing statement list yields an empty sequence. Select is
        /// deferred, so each child's FromStatement runs only when the sequence is enumerated, for
        /// example during serialization.
        /// </summary>
        private static IEnumerable<TsStatement> GetTsStatements(ScopedStatementBlock block)
        {
            return block?.Statements?.Select(s => FromStatement(s)) ?? Enumerable.Empty<TsStatement>();
        }

        // ActionStatement
        public string ActionName { get; set; }
        /// <summary>
        /// Serialized through DicConverter as an array of single-property objects rather than as a
        /// JSON object.
        /// </summary>
        [JsonConverter(typeof(DicConverter))]
        public IDictionary<string, string> Arguments { get; set; }
        /// <summary>
        /// Unnamed arguments, passed through unchanged in both directions.
        /// </summary>
        public IEnumerable<string> PositionalArguments { get; set; }
        /// <summary>
        /// Values are plain strings here and are parsed into RuntimeVariableName objects by
        /// ToActionStatement.
        /// </summary>
        [JsonConverter(typeof(DicConverter))]
        public IDictionary<string, string> OutArguments { get; set; }
        /// <summary>
        /// A null OutArguments is passed through as null instead of an empty dictionary.
        /// </summary>
        private ActionStatement ToActionStatement()
        {
            return new ActionStatement(
                this.ActionName,
                this.Arguments,
                this.PositionalArguments,
                this.OutArguments?.ToDictionary(o => o.Key, o => RuntimeVariableName.Parse(o.Value))
            );
        }
        /// <summary>
        /// The operation is looked up by the action name's namespace and name, and its description
        /// is built for this statement's arguments. An unknown action still converts, with
        /// placeholder text as its description.
        /// </summary>
        private static TsStatement FromDynamicStatement(ActionStatement statement)
        {
            var descClass = ExtensionsManager.TryGetOperation(statement.ActionName.Namespace, statement.ActionName.Name);
            ExtendedRichDescription desc;
            if (descClass != null)
            {
                desc = Operation.GetDescription(descClass, statement);
            }
            else
            {
                desc = new ExtendedRichDescription(new RichDescription("ERROR: Action not found")); 
            }
            // Out-argument variable names are stored through ToString and parsed again by
            // ToActionStatement.
            return new TsStatement
            {
                StatementType = "ActionStatement",
                ActionName = statement.ActionName.FullName,
                Arguments = statement?.Arguments,
                PositionalArguments = statement?.PositionalArguments,
                OutArguments = statement?.OutArguments.ToDictionary(o => o.Key, o => o.Value.ToString()),
                ShortDescription = desc.ShortDescription?.ToHtml(),
                LongDescription = desc.LongDescription?.ToHtml()
            };
        }

        // AnonymousBlockStatement
        private AnonymousBlockStatement ToAnonymousBlockStatement()
        {
            return new AnonymousBlockStatement(this.GetScopedStatementBlock());
        }
        /// <summary>
        /// No ShortDescription is set here, so FromStatement takes it from the statement's
        /// Description.
        /// </summary>
        private static TsStatement FromDynamicStatement(AnonymousBlockStatement statement)
        {
            return new TsStatement
            {
                StatementType = "AnonymousBlockStatement",
                Body = GetTsStatements(statement.Body)
            };
        }

        // AssignVariableStatement
        public string VariableName { get; set; }
        public string VariableValue { get; set; }
        private AssignVariableStatement ToAssignVariableStatement()
        {
            return new AssignVariableStatement(this.VariableName, this.VariableValue);
        }
        /// <summary>
        /// The short text reads like "Set" followed by the highlighted variable name, "to", and the
        /// highlighted value.
        /// </summary>
        private static TsStatement FromDynamicStatement(AssignVariableStatement statement)
        {
            return new TsStatement
            {
                StatementType = "AssignVariableStatement",
                VariableName = statement.VariableName.ToString(),
                VariableValue = statement.VariableValue,
                ShortDescription = new RichDescription(
                    "Set ",
                    new Hilite(statement.VariableName.ToString()),
                    " to ",
                    new Hilite(statement.VariableValue)
                ).ToHtml()
            };
        }

        // AwaitStatement
        public string Token { get; set; }
        private AwaitStatement ToAwaitStatement()
        {
            return new AwaitStatement(this.Token);
        }
        /// <summary>
        /// An empty or null token gives a fixed plain-text description with no highlighted token.
        /// </summary>
        private static TsStatement FromDynamicStatement(AwaitStatement statement)
        {
            return new TsStatement
            {
                StatementType = "AwaitStatement",
                Token = statement.Token,
                ShortDescription = string.IsNullOrEmpty(statement.Token)
                    ? "Wait for asynchronous operations to complete"
                    : new RichDescription(
                        "Wait for ",
                        new Hilite(statement.Token),
                        " asynchronous operations to complete"
                    ).ToHtml()
            };
        }

        // CallTemplateStatement
        public string TemplateName { get; set; }
        private CallTemplateStatement ToCallTemplateStatement()
        {
            // Shares the Arguments property with ActionStatement, so template arguments are also
            // serialized through DicConverter.
            return new CallTemplateStatement(this.TemplateName, this.Arguments);
        }
        /// <summary>
        /// LongDescription renders each argument as a highlighted key=value entry in a list, but
        /// FromStatement replaces it whenever the statement has a non-blank Description.
        /// </summary>
        private static TsStatement FromDynamicStatement(CallTemplateStatement statement)
        {
            return new TsStatement
            {
                StatementType = "CallTemplateStatement",
                TemplateName = statement.TemplateName,
                Arguments = statement.Arguments,
                ShortDescription = new RichDescription(
                    "Call template ",
                    new Hilite(statement.TemplateName)
                ).ToHtml(),
                LongDescription = new RichDescription(
                    new ListHilite(
                        from a in statement.Arguments
                        select new RichDescription(
                            new Hilite(a.Key),
                            "=",
                            new Hilite(a.Value)
                        )
                    )
                ).ToHtml()
            };
        }

        // ContextIterationStatement
        public string ContextType { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// ContextType and Source are shared with SetContextStatement and IterationBlockStatement
        /// respectively.
        /// </summary>
        private ContextIterationStatement ToContextIterationStatement()
        {
            return new ContextIterationStatement(this.ContextType, this.Source, this.GetScopedStatementBlock());
        }
        private static TsStatement FromDynamicStatement(ContextIterationStatement statement)
        {
            return new TsStatement
            {
                StatementType = "ContextIterationStatement",
                ContextType = statement.ContextType,
                Source = statement.Source,
                Body = GetTsStatements(statement.Body),
                ShortDescription = new RichDescription(
                    "Iterate ",
                    new Hilite(statement.Source),
                    " as current ",
                    new Hilite(statement.ContextType)
                ).ToHtml()
            };
        }

        // ErrorStatement
        private ErrorStatement ToErrorStatement()
        {
            // Takes no fields, so only the description survives a conversion round trip.
            return new ErrorStatement();
        }
        private static TsStatement FromDynamicStatement(ErrorStatement statement)
        {
            return new TsStatement
            {
                StatementType = "ErrorStatement",
                ShortDescription = new RichDescription(
                    "Set execution as ",
                    new Hilite("Failing")
                ).ToHtml()
            };
        }

        // ExecutionDirectiveStatement
        public int RetryCount { get; set; }
        public bool Asynchronous { get; set; }
        public string AsyncToken { get; set; }
        /// <summary>
        /// Whole seconds; null means no timeout is passed to the engine.
        /// </summary>
        public int? Timeout { get; set; }
        public IDictionary<string, string> Flags { get; set; }
        /// <summary>
        /// Example: Timeout 30 becomes TimeSpan.FromSeconds(30); a null Timeout becomes a null
        /// TimeSpan.
        /// </summary>
        private ExecutionDirectiveStatement ToExecutionDirectiveStatement()
        {
            return new ExecutionDirectiveStatement(
                body: this.GetScopedStatementBlock(),
                retryCount: this.RetryCount,
                asynchronous: this.Asynchronous,
                asyncToken: this.AsyncToken,
                timeout: (this.Timeout.HasValue ? (TimeSpan?)TimeSpan.FromSeconds(this.Timeout.Value) : null),
                flags: this.Flags
            );
        }
        /// <summary>
        /// Builds the short text from whichever settings are active. Example: asynchronous with
        /// token "t", RetryCount 3 and a 60-second timeout gives "Asynchronously execute (as t);
        /// Attempt 3 times for 60 seconds".
        /// </summary>
        private static TsStatement FromDynamicStatement(ExecutionDirectiveStatement statement)
        {
            RichDescription desc = null;
            if (statement.Asynchronous)
            {
                desc = new RichDescription("Asynchronously execute");
                if (!string.IsNullOrEmpty(statement.AsyncToken))
                {
                    desc.AppendContent(" (as ", new Hilite(statement.AsyncToken), ")");
                }
            }
            // Zero or negative retry counts add nothing to the description.
            if (statement.RetryCount > 0)
            {
                if (desc == null)
                {
                    desc = new RichDescription();
                }
                else
                {
                    desc.AppendContent("; ");
                }
                desc.AppendContent("Attempt ", new Hilite(statement.RetryCount.ToString()), " times");
            }
            // Without retries the timeout clause is appended straight after the asynchronous
            // clause, for example "Asynchronously execute for 60 seconds".
            if (statement.Timeout != null)
            {
                if (desc == null)
                {
                    desc = new RichDescription("Attempt ");
                }
                desc.AppendContent(" for ", new Hilite(statement.Timeout.Value.TotalSeconds.ToString()), " seconds");
            }
            // When no directive is active, desc stays null, ShortDescription is null, and
            // FromStatement fills it from Description.
            return new TsStatement
            {
                StatementType = "ExecutionDirectiveStatement",
                Body = TsStatement.GetTsStatements(statement.Body),
                RetryCount = statement.RetryCount,
                Asynchronous = statement.Asynchronous,
                AsyncToken = statement.AsyncToken,
                Timeout = (int?)statement.Timeout?.TotalSeconds,
                Flags = statement.Flags,
                ShortDescription = desc?.ToHtml()
            };
        }

        // FailStatement
        private FailStatement ToFailStatement()
        {
            return new FailStatement();
        }
        private static TsStatement FromDynamicStatement(FailStatement statement)
        {
            return new TsStatement
            {
                StatementType = "FailStatement",
                ShortDescription = "Immediately fail and abort execution"
            };
        }

        // IterationBlockStatement
        public string IterationVariableName { get; set; }
        private IterationBlockStatement ToIterationBlockStatement()
        {
            // Reuses Source from the context-iteration fields and Body for the loop contents.
            return new IterationBlockStatement(this.IterationVariableName, this.Source, this.GetScopedStatementBlock());
        }
        private static TsStatement FromDynamicStatement(IterationBlockStatement statement)
        {
            return new TsStatement
            {
                StatementType = "IterationBlockStatement",
                IterationVariableName = statement.IterationVariableName.ToString(),
                Source = statement.Source,
                Body = GetTsStatements(statement.Body),
                ShortDescription = new RichDescription(
                    "Iterate ",
                    new Hilite(statement.Source),
                    " into ",
                    new Hilite(statement.IterationVariableName.ToString())
                ).ToHtml()
            };
        }

        // PredicateStatement
        public IEnumerable<TsPredicate> Predicates { get; set; }
        /// <summary>
        /// Predicates must be set, since ToList is called on it directly.
        /// </summary>
        private Statement ToPredicateStatement()
        {
            Predicate pred;
            var preds = this.Predicates.ToList();
            // With no conditions the body is emitted as an anonymous block instead of a predicate
            // statement.
            if (preds.Count == 0)
            {
                var altBody = this.AltBody != null && this.AltBody.Any() ? this.GetScopedStatementBlock(this.AltBody) : null;
                if (altBody == null)
                {
                    return new AnonymousBlockStatement(
                        this.GetScopedStatementBlock()
                    );
                }
                else
                {
                    // With an AltBody as well, both blocks are wrapped in one outer block, Body
                    // first and AltBody second.
                    return new AnonymousBlockStatement(
                        new ScopedStatementBlock(
                            new AnonymousBlockStatement(this.GetScopedStatementBlock()),
                            new AnonymousBlockStatement(altBody)
                        )
                    );
                }
            }
            else if (preds.Count == 1)
            {
                pred = preds[0].ToPredicate();
            }
            else
            {
                // Several editor predicates are combined into one AndPredicate;
                // FromDynamicStatement splits an AndPredicate back into a list, so the list shape
                // survives a round trip.
                pred = new AndPredicate(
                    from p in preds select p.ToPredicate()
                );
            }
            // An empty or missing AltBody becomes a null false branch.
            return new PredicateStatement(
                pred,
                this.GetScopedStatementBlock(),
                this.AltBody != null && this.AltBody.Any() ? this.GetScopedStatementBlock(this.AltBody) : null
            );
        }
        private static TsStatement FromDynamicStatement(PredicateStatement statement)
        {
            // Only a top-level AndPredicate is split; any other predicate, including one that
            // contains an AndPredicate, becomes a single entry.
            var preds = statement.Predicate as AndPredicate;
            IEnumerable<TsPredicate> tsPreds;
            if (preds != null)
            {
                tsPreds = from p in preds.Values select TsPredicate.FromPredicate(p);
            }
            else
            {
                tsPreds = new TsPredicate[] { TsPredicate.FromPredicate(statement.Predicate) };
            }
            // No ShortDescription is set, so FromStatement builds it from Description, and
            // ToStatement writes both parts back through the combined branch.
            return new TsStatement
            {
                StatementType = "PredicateStatement",
                Predicates = tsPreds,
                Body = GetTsStatements(statement.TrueStatements),
                AltBody = TsStatement.GetTsStatements(statement.FalseStatements)
            };
        }

        // SetContextStatement
        public string ContextValue { get; set; }
        private SetContextStatement ToSetContextStatement()
        {
            // Shares ContextType with ContextIterationStatement and adds the value to set for
            // Body.
            return new SetContextStatement(this.ContextType, this.ContextValue, this.GetScopedStatementBlock());
        }
        private static TsStatement FromDynamicStatement(SetContextStatement statement)
        {
            return new TsStatement
            {
                StatementType = "SetContextStatement",
                ContextType = statement.ContextType,
                ContextValue = statement.ContextValue,
                Body = TsStatement.GetTsStatements(statement.Body),
                ShortDescription = new RichDescription(
                    "Set ",
                    new Hilite(statement.ContextValue),
                    " as current ",
                    new Hilite(statement.ContextType)
                ).ToHtml()
            };
        }

        // ThrowStatement
        private ThrowStatement ToThrowStatement()
        {
            return new ThrowStatement();
        }
        /// <summary>
        /// No ShortDescription is set, so the stored Description supplies it.
        /// </summary>
        private static TsStatement FromDynamicStatement(ThrowStatement statement)
        {
            return new TsStatement
            {
                StatementType = "ThrowStatement"
            };
        }

        // TryStatement
        private TryStatement ToTryStatement()
        {
            // An empty sequence is passed explicitly for a missing AltBody, because passing null
            // would make GetScopedStatementBlock reuse Body as the error handler.
            return new TryStatement(
                this.GetScopedStatementBlock(),
                this.GetScopedStatementBlock(this.AltBody ?? Enumerable.Empty<TsStatement>())
            );
        }
        /// <summary>
        /// ErrorHandler maps to AltBody, and the fixed ShortDescription means any stored
        /// Description goes to LongDescription.
        /// </summary>
        private static TsStatement FromDynamicStatement(TryStatement statement)
        {
            return new TsStatement
            {
                StatementType = "TryStatement",
                Body = TsStatement.GetTsStatements(statement.Body),
                AltBody = TsStatement.GetTsStatements(statement.ErrorHandler),
                ShortDescription = "Raise (throw) error and fail execution"
            };
        }

        // WarnStatement
        public bool Force { get; set; }
        private WarnStatement ToWarnStatement()
        {
            return new WarnStatement(this.Force);
        }
        private static TsStatement FromDynamicStatement(WarnStatement statement)
        {
            var desc = new RichDescription(
                    "Set execution as ",
                    new Hilite("Warning")
                );
            // Force adds a highlighted "(forced)" suffix to the short text.
            if (statement.Force)
            {
                desc.AppendContent(" (", new Hilite("forced"), ")");
            }
            return new TsStatement
            {
                StatementType = "WarnStatement",
                Force = statement.Force,
                ShortDescription = desc.ToHtml()
            };
        }

        // LogStatement
        public LogLevel Level { get; set; }
        public string Text { get; set; }
        private LogStatement ToLogStatement()
        {
            return new LogStatement(this.Level, this.Text);
        }
        /// <summary>
        /// The short text shows only the level; the message is kept in Text and not in the
        /// description.
        /// </summary>
        private static TsStatement FromDynamicStatement(LogStatement statement)
        {
            var desc = new RichDescription(
                    "Log ",
                    new Hilite(statement.Level.ToString())
                );
            return new TsStatement
            {
                StatementType = "LogStatement",
                Level = statement.Level,
                Text = statement.Text,
                ShortDescription = desc.ToHtml()
            };
        }


        /// <summary>
        /// Writes a dictionary as an array of one-property objects and reads it back. Example:
        /// {"a":"1","b":"2"} is written as [{"a":"1"},{"b":"2"}].
        /// </summary>
        private sealed class DicConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                // Accepts every type because it is applied only through JsonConverter attributes
                // on dictionary properties.
                return true;
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // A JSON null yields a null dictionary rather than an empty one.
                if (reader.TokenType == JsonToken.Null)
                    return null;

                var ret = new Dictionary<string, string>();
                if (reader.TokenType != JsonToken.StartArray)
                    throw new InvalidOperationException(string.Format("Expected token {0}", JsonToken.StartArray));

                // Reads one object per iteration until the closing bracket of the array.
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndArray)
                        break;

                    if (reader.TokenType != JsonToken.StartObject)
                        throw new InvalidOperationException(string.Format("Expected token {0}", JsonToken.StartObject));

                    // Moves to the object's single property; an empty object fails the
                    // PropertyName check.
                    reader.Read();
                    if (reader.TokenType != JsonToken.PropertyName)
                        throw new InvalidOperationException(string.Format("Expected token {0}", JsonToken.StartObject));

                    string property = reader.Value.ToString();
                    // ReadAsString advances to the value and returns it as a string. Null values
                    // are skipped, and a repeated key makes Dictionary.Add throw.
                    string value = reader.ReadAsString();
                    if (value != null)
                        ret.Add(property, value);

                    // An object with more than one property fails here, because the next token is
                    // another property name instead of EndObject.
                    reader.Read();
                    if (reader.TokenType != JsonToken.EndObject)
                        throw new InvalidOperationException(string.Format("Expected token {0}", JsonToken.EndObject));
                }

                return ret;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Each pair is written as its own object, in the dictionary's enumeration order,
                // which ReadJson reads back one object at a time.
                var dic = (IDictionary<string, string>)value;
                writer.WriteStartArray();
                foreach (var item in dic)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName(item.Key);
                    writer.WriteValue(item.Value);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
        }
    }
}
