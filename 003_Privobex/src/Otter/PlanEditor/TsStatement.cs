/*
 * Converts between the execution engine's Statement tree and TsStatement, a flat,
 * JSON-serializable record for the plan editor, in both directions. FromStatement picks a
 * FromDynamicStatement overload by the statement's runtime type and then splits its Description
 * into fields. ToStatement picks a To* method from the StatementType string and joins those fields
 * back into Description. Nested bodies go through FromStatementBlock and ToStatementBlock, which
 * keep NamedTemplate entries apart from ordinary statements. Context, execution-directive,
 * anonymous and "if false" blocks all become one "ConflatedBlockStatement", and two iteration
 * kinds become "ConflatedIterationStatement". Both are rebuilt as nested engine statements on the
 * way back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Plans;
using Newtonsoft.Json;

using RaftItemType = Privobex.Extensibility.RaftRepositories.RaftItemType;

namespace Privobex.Otter.PlanEditor
{
    /// <summary>
    /// Holds the fields used by every statement kind. StatementType decides which fields matter,
    /// and most fields are left null or false for the kinds that don't use them.
    /// </summary>
    public class TsStatement
    {
        /// <summary>
        /// Writes a string dictionary as an array of one-property objects, so {"a":"1","b":"2"}
        /// becomes [{"a":"1"},{"b":"2"}]. It is only attached through JsonConverter attributes,
        /// which is why CanConvert accepts any type.
        /// </summary>
        private sealed class DicConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return true;
            }

            /// <summary>
            /// Expects the reader to sit on a StartArray token, and JSON null gives a null
            /// dictionary. Any other shape throws InvalidOperationException.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;

                var dic = new Dictionary<string, string>();

                if (reader.TokenType != JsonToken.StartArray)
                    throw new InvalidOperationException("Expected token " + JsonToken.StartArray);

                // Each pass consumes one whole element, from StartObject through EndObject. The
                // loop leaves when it reads EndArray.
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndArray)
                        break;

                    if (reader.TokenType != JsonToken.StartObject)
                        throw new InvalidOperationException("Expected token " + JsonToken.StartObject);

                    // Each element must hold exactly one property. A second property makes the
                    // EndObject check below throw.
                    reader.Read();
                    if (reader.TokenType != JsonToken.PropertyName)
                        throw new InvalidOperationException("Expected token " + JsonToken.PropertyName);
                    var key = reader.Value.ToString();
                    // ReadAsString advances to the value token and returns it as a string, or null
                    // when it is JSON null.
                    var value = reader.ReadAsString();
                    // Pairs whose value is JSON null are dropped, not stored as null. A key
                    // repeated in two elements makes Dictionary.Add throw.
                    if (value != null)
                        dic.Add(key, value);

                    reader.Read();
                    if (reader.TokenType != JsonToken.EndObject)
                        throw new InvalidOperationException("Expected token " + JsonToken.EndObject);
                }

                return dic;
            }

            /// <summary>
            /// Each entry is written as its own object, in the dictionary's enumeration order,
            /// which is the shape ReadJson expects.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var dic = (IDictionary<string, string>)value;

                writer.WriteStartArray();

                foreach (var pair in dic)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName(pair.Key);
                    writer.WriteValue(pair.Value);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Selects the conversion in ToStatement and ToStatementBlock. "NamedTemplate" is only
        /// handled by ToStatementBlock, and ToStatement throws for it.
        /// </summary>
        public string StatementType { get; set; }

        /// <summary>
        /// For block statements this holds the user's first description line. For other kinds it
        /// holds generated HTML, which ToStatement ignores.
        /// </summary>
        public string ShortDescription { get; set; }
        public string LongDescription { get; set; }
        /// <summary>
        /// For block statements this holds the description text after the first line. For other
        /// kinds it holds the whole Description.
        /// </summary>
        public string AdditionalComments { get; set; }
        /// <summary>
        /// Set for "ConflatedBlockStatement" entries that stand for an "if false" wrapper.
        /// ToConflatedBlockStatement turns it back into that wrapper.
        /// </summary>
        public bool Disabled { get; set; }
        public IEnumerable<TsStatement> Body { get; set; }
        /// <summary>
        /// The false branch of a predicate or the error handler of a try. The other kinds leave it
        /// unset.
        /// </summary>
        public IEnumerable<TsStatement> AltBody { get; set; }

        public static TsStatement FromStatement(Statement statement)
        {
            // The dynamic cast binds the FromDynamicStatement overload at run time from the
            // statement's actual type. A statement type with no matching overload fails with a
            // runtime binder exception.
            var result = FromDynamicStatement((dynamic)statement);

            if (!String.IsNullOrWhiteSpace(statement.Description))
            {
                // Only for block statements is the description split into a first line and
                // comments. Only '\r' marks the split, so "Deploy\r\nCopies files" gives
                // ShortDescription "Deploy" and AdditionalComments "Copies files", with the
                // leading '\n' removed by Trim.
                if (TsStatementType.IsTsBlock(statement))
                {
                    int split = statement.Description.IndexOf('\r');
                    if (split == -1)
                    {
                        result.ShortDescription = statement.Description.Trim();
                    }
                    else
                    {
                        result.ShortDescription = statement.Description.Substring(0, split).Trim();
                        // This steps past the first '\r'. A second '\r' right after it is also
                        // skipped, and any other character is kept and then trimmed.
                        split += 1;
                        if (split < statement.Description.Length)
                        {
                            if (statement.Description[split] == '\r')
                                result.AdditionalComments = statement.Description.Substring(split + 1).Trim();
                            else
                                result.AdditionalComments = statement.Description.Substring(split).Trim();
                        }
                    }
                }
                else
                {
                    // For other statements the overload's generated ShortDescription stays, and
                    // the user's text goes wholly into AdditionalComments.
                    result.AdditionalComments = statement.Description;
                }
            }

            return result;
        }

        public Statement ToStatement()
        {
            Statement result;
            // Matching is exact and case-sensitive. Any value not listed, including
            // "NamedTemplate", throws ArgumentOutOfRangeException.
            if (StatementType == "ActionStatement")
                result = ToActionStatement();

            else if (StatementType == "AssignVariableStatement")
                result = ToAssignVariableStatement();

            else if (StatementType == "AwaitStatement")
                result = ToAwaitStatement();

            else if (StatementType == "CallTemplateStatement")
                result = ToCallTemplateStatement();

            else if (StatementType == "ErrorStatement")
                result = ToErrorStatement();

            else if (StatementType == "FailStatement")
                result = ToFailStatement();

            else if (StatementType == "ConflatedIterationStatement")
                result = ToIterationStatement();

            else if (StatementType == "PredicateStatement")
                result = ToPredicateStatement();

            else if (StatementType == "ThrowStatement")
                result = ToThrowStatement();

            else if (StatementType == "TryStatement")
                result = ToTryStatement();

            else if (StatementType == "WarnStatement")
                result = ToWarnStatement();

            else if (StatementType == "NormalStatement")
                result = ToNormalStatement();

            else if (StatementType == "LogStatement")
                result = ToLogStatement();

            else if (StatementType == "ConflatedBlockStatement")
                result = ToConflatedBlockStatement();

            else
                throw new ArgumentOutOfRangeException("StatementType");

            // This reverses the split in FromStatement. Short "Deploy" and comments "Notes" give
            // "Deploy" + NewLine + "Notes", and comments alone give NewLine + "Notes", so the
            // first line reads back as empty.
            if (TsStatementType.IsTsBlock(result))
            {
                if (String.IsNullOrEmpty(ShortDescription) && String.IsNullOrEmpty(AdditionalComments))
                    result.Description = null;
                else if (String.IsNullOrEmpty(ShortDescription))
                    result.Description = Environment.NewLine + AdditionalComments;
                else if (String.IsNullOrEmpty(AdditionalComments))
                    result.Description = ShortDescription;
                else
                    result.Description = ShortDescription + Environment.NewLine + AdditionalComments;
            }
            else
            {
                // Non-block statements keep only the user's comments. Their ShortDescription was
                // generated, so it is not written back.
                result.Description = AdditionalComments;
            }

            return result;
        }

        private ScopedStatementBlock GetScopedStatementBlock(IEnumerable<TsStatement> tsstatements = null) => ToStatementBlock(tsstatements ?? this.Body);

        /// <summary>
        /// A null input gives an empty block. Templates and statements are filtered into separate
        /// sequences, so their relative order in the list is not kept.
        /// </summary>
        public static ScopedStatementBlock ToStatementBlock(IEnumerable<TsStatement> tsstatements)
        {
            tsstatements = tsstatements ?? Enumerable.Empty<TsStatement>();

            // Both are deferred LINQ queries. Each ToNamedTemplate or ToStatement call runs when
            // the sequence is enumerated, not here.
            var templates = tsstatements.Where(s => s.StatementType == "NamedTemplate").Select(s => s.ToNamedTemplate());
            var statements = tsstatements.Where(s => s.StatementType != "NamedTemplate").Select(s => s.ToStatement());

            return new ScopedStatementBlock(statements, templates);
        }

        public static IEnumerable<TsStatement> FromStatementBlock(ScopedStatementBlock block)
        {
            // Templates come first in the result, followed by statements. A null block or null
            // members give empty sequences.
            var templates = block?.Templates?.Select(t => TsStatement.FromNamedTemplate(t.Value)) ?? Enumerable.Empty<TsStatement>();
            // DeclareGlobalStatement entries are left out, so they have no TsStatement form.
            var statements = block?.Statements?.Where(s => !(s is DeclareGlobalStatement)).Select(s => TsStatement.FromStatement(s)) ?? Enumerable.Empty<TsStatement>();

            // ToList materializes the conversion once, so callers that enumerate the result again
            // don't repeat it.
            return templates.Concat(statements).ToList();
        }

        #region ActionStatement

        private static TsStatement FromDynamicStatement(ActionStatement statement)
        {
            ExtendedRichDescription description;
            // The operation type supplies a readable description of the call. When no type is
            // registered under that namespace and name, the description holds an error text and
            // the statement is still converted.
            var opType = ExtensionsManager.TryGetOperation(statement.ActionName.Namespace, statement.ActionName.Name);
            if (opType == null)
                description = new ExtendedRichDescription(new RichDescription($"ERROR: Action {statement.ActionName} not found"));
            else
                description = Operation.GetDescription(opType, statement);

            // Arguments with empty values are dropped. Out-argument values are stored as the text
            // of their variable names.
            return new TsStatement
            {
                StatementType = "ActionStatement",
                ActionName = statement.ActionName.FullName,
                Arguments = statement?.Arguments.Where(a => !string.IsNullOrEmpty(a.Value)).ToDictionary(a => a.Key, a => a.Value),
                PositionalArguments = statement?.PositionalArguments.Where(a => !string.IsNullOrEmpty(a)),
                OutArguments = statement?.OutArguments.Where(o => !string.IsNullOrEmpty((o.Value).ToString())).ToDictionary(o => o.Key, o => (o.Value).ToString()),
                ShortDescription = description.ShortDescription?.ToHtml(),
                LongDescription = description.LongDescription?.ToHtml()
            };
        }

        private ActionStatement ToActionStatement()
        {
            string actionName = this.ActionName;
            // Null collections stay null and are passed on as null. Empty entries are dropped the
            // same way as in FromDynamicStatement.
            var arguments = this.Arguments?.Where(a => !string.IsNullOrEmpty(a.Value)).ToDictionary(a => a.Key, a => a.Value);
            var positionalArguments = this.PositionalArguments?.Where(a => !string.IsNullOrEmpty(a));
            // Out-argument values are parsed back into variable names. A repeated key in any of
            // these ToDictionary calls throws.
            var outArguments = this.OutArguments?.Where(o => !String.IsNullOrEmpty(o.Value)).ToDictionary(o => o.Key, o => RuntimeVariableName.Parse(o.Value));

            return new ActionStatement(actionName, arguments, positionalArguments, outArguments);
        }

        #endregion
        #region AnonymousBlockStatement

        /// <summary>
        /// A plain anonymous block becomes a conflated block with only Body set. With no directive
        /// or context fields set, ToConflatedBlockStatement turns it back into an
        /// AnonymousBlockStatement.
        /// </summary>
        private static TsStatement FromDynamicStatement(AnonymousBlockStatement statement) => new TsStatement
        {
            StatementType = "ConflatedBlockStatement",
            Body = FromStatementBlock(statement.Body)
        };

        #endregion
        #region AssignVariableStatement

        /// <summary>
        /// Only VariableName and VariableValue are read back by ToAssignVariableStatement. The
        /// short description is for display.
        /// </summary>
        private static TsStatement FromDynamicStatement(AssignVariableStatement statement)
        {
            var result = new TsStatement();
            result.StatementType = "AssignVariableStatement";
            result.VariableName = statement.TargetExpression;
            result.VariableValue = statement.VariableValue;
            result.ShortDescription = new RichDescription("Set ", new Hilite(statement.TargetExpression), " to ", new Hilite(AH.CoalesceString(AH.ConcatNE("\"", statement.VariableValue, "\""), "empty string"))).ToHtml();
            return result;
        }

        private AssignVariableStatement ToAssignVariableStatement() => new AssignVariableStatement(this.VariableName, this.VariableValue);

        #endregion
        #region AwaitStatement

        private static TsStatement FromDynamicStatement(AwaitStatement statement)
        {
            // An empty token gets a generic wait message in place of one that names the token.
            return new TsStatement
            {
                StatementType = "AwaitStatement",
                Token = statement.Token,
                ShortDescription = string.IsNullOrEmpty(statement.Token) ? "Wait for asynchronous operations to complete" : new RichDescription("Wait for ", new Hilite(statement.Token), " asynchronous operations to complete").ToHtml()
            };
        }


        private AwaitStatement ToAwaitStatement() => new AwaitStatement(this.Token);

        #endregion
        #region CallTemplateStatement

        /// <summary>
        /// The result is first built from the call alone. It then tries to load and compile the
        /// called template so the editor can show the template's declared parameters filled with
        /// the call's values.
        /// </summary>
        private static TsStatement FromDynamicStatement(CallTemplateStatement statement)
        {
            var namespaceAndName = statement.QualifiedTemplateName;

            var result = new TsStatement
            {
                StatementType = "CallTemplateStatement",
                ShortDescription = new RichDescription("Call template ", new Hilite(statement.QualifiedTemplateName.FullName)).ToHtml(),
                LongDescription = new RichDescription(
                        new ListHilite(
                            statement.Arguments.Select(
                                a => new RichDescription(
                                        new Hilite(a.Key),
                                        "=",
                                        new Hilite(a.Value)
                                     )
                             )
                         )
                     ).ToHtml(),
                TemplateName = statement.QualifiedTemplateName.FullName,
                TemplateArguments = statement.Arguments.Select(kvp => new TsArgument { Name = kvp.Key, Value = kvp.Value}),
                TemplateOutputArguments = statement.OutArguments.Select(kvp => new TsArgument { Name = kvp.Key, Value = kvp.Value.ToString()})
            };
            // Any failure while loading or compiling puts the exception message in
            // TemplateLoadError. The result keeps the fields set before the failure.
            try
            {
                // A template name without a namespace is looked up in the default raft.
                using (var raft = Factory.CreateRaft(namespaceAndName.Namespace ?? RaftRepository2.DefaultName))
                {
                    var file = raft.GetRaftItem(RaftItemType.Template, namespaceAndName.Name);
                    // A missing template is reported through TemplateLoadError. The result still
                    // holds the arguments taken from the call.
                    if (file == null)
                    {
                        result.TemplateLoadError = "template " + statement.QualifiedTemplateName.FullName + " could not be found.";
                        return result;
                    }

                    var rtCompilerOutput = Compiler.CompileText(file.ReadAllText());
                    // Only the first template in the compiled script is used.
                    var rt = rtCompilerOutput.Script?.Templates?.FirstOrDefault().Value;

                    result.TemplateName = new QualifiedName(namespaceAndName.Name, namespaceAndName.Namespace).FullName;
                    // A "Description " header line in the template is put in front of the argument
                    // list, so "Description Deploys app" gives "Deploys app " followed by the
                    // list. With no such header, the prefix is just a space.
                    result.LongDescription = (rtCompilerOutput.AdditionalHeaders.FirstOrDefault(s => s.StartsWith("Description "))?.Substring("Description ".Length)) + " " + result.LongDescription;

                    // The template's own input parameters replace the list taken from the call.
                    // Call arguments the template doesn't declare are dropped, and declared
                    // parameters the call doesn't set get a null value.
                    result.TemplateArguments = rt.Parameters.Where(p => !p.Value.IsOut).Select(p => TsArgument.FromTemplateArgumentInfo(p.Value)).ToList();
                    if (result.TemplateArguments.Any())
                    {
                        foreach (var ta in result.TemplateArguments)
                        {
                            ta.Value = statement.Arguments.GetValueOrDefault(ta.Name);
                        }
                    }

                    // Output parameters are matched the same way, with each bound variable name
                    // stored as text.
                    result.TemplateOutputArguments = rt.Parameters.Where(p => p.Value.IsOut).Select(p => TsArgument.FromTemplateArgumentInfo(p.Value)).ToList();
                    if (result.TemplateOutputArguments.Any())
                    {
                        foreach (var ta in result.TemplateOutputArguments)
                        {
                            ta.Value = statement.OutArguments.GetValueOrDefault(ta.Name)?.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.TemplateLoadError = ex.Message;
            }

            return result;
        }

        private CallTemplateStatement ToCallTemplateStatement()
        {
            // Inputs and outputs with empty values are omitted from the call. Outputs are parsed
            // as variable names, and a repeated Name makes ToDictionary throw.
            var qualifiedName = QualifiedName.Parse(this.TemplateName);
            var arguments = this.TemplateArguments.Where(a => !String.IsNullOrEmpty(a.Value)).ToDictionary(a => a.Name, a => a.Value);
            var outArguments = this.TemplateOutputArguments?.Where(a => !String.IsNullOrEmpty(a.Value)).ToDictionary(a => a.Name, a => RuntimeVariableName.Parse(a.Value));

            return new CallTemplateStatement(qualifiedName, arguments, outArguments);
        }

        #endregion
        #region IterationBlockStatement

        private static TsStatement FromDynamicStatement(ContextIterationStatement statement)
        {
            var functionTextValue = ProcessedString.Parse(statement.Source)?.Value as FunctionTextValue;
            if (functionTextValue != null && String.Equals(functionTextValue.FunctionName.Name, "ServersInRole", StringComparison.OrdinalIgnoreCase))
            {
                // Only a single argument is kept as the role. Zero or several arguments give an
                // empty role.
                string role = functionTextValue.Arguments.Count == 1 ? functionTextValue.Arguments[0].ToString() : String.Empty;
                return new TsStatement
                {
                    StatementType = "ConflatedIterationStatement",
                    IterationType = "role",
                    ContextType = "server",
                    IterationSimpleSource = role,
                    Body = FromStatementBlock(statement.Body),
                    LongDescription = new RichDescription("Iterate servers in role ", new Hilite(role)).ToHtml()
                };
            }

            return new TsStatement
            {
                StatementType = "ConflatedIterationStatement",
                IterationType = "expression",
                ContextType = statement.ContextType,
                Source = statement.Source,
                Body = FromStatementBlock(statement.Body),
                LongDescription = new RichDescription("Iterate ", new Hilite(statement.Source), " as current ", new Hilite(statement.ContextType)).ToHtml()
            };
        }

        private static TsStatement FromDynamicStatement(IterationBlockStatement statement)
        {
            if (ProcessedString.Parse(statement.Source)?.Value is FunctionTextValue functionTextValue &&
                String.Equals(functionTextValue.FunctionName.Name, "Range", StringComparison.OrdinalIgnoreCase) &&
                functionTextValue.Arguments.Count == 2 && functionTextValue.Arguments[0].ToString() == "1")
            {
                string range = functionTextValue.Arguments[1].ToString();
                return new TsStatement
                {
                    StatementType = "ConflatedIterationStatement",
                    IterationType = "range",
                    IterationSimpleSource = range,
                    IterationVariableName = statement.IterationVariableName.ToString(),
                    Body = FromStatementBlock(statement.Body),
                    LongDescription = new RichDescription("Iterate from 1 to ", new Hilite(range), " into ", new Hilite(statement.IterationVariableName.ToString())).ToHtml()
                };
            }

            return new TsStatement
            {
                StatementType = "ConflatedIterationStatement",
                ContextType = "variable",
                IterationType = "expression",
                IterationVariableName = statement.IterationVariableName.ToString(),
                Source = statement.Source,
                Body = FromStatementBlock(statement.Body),
                LongDescription = new RichDescription("Iterate ", new Hilite(statement.Source), " into ", new Hilite(statement.IterationVariableName.ToString())).ToHtml()
            };
        }

        private Statement ToIterationStatement()
        {
            if (this.IterationType == "role")
                return new ContextIterationStatement("server", "@ServersInRole(" + this.IterationSimpleSource + ")", this.GetScopedStatementBlock(null));
            else if (this.IterationType == "range")
                return new IterationBlockStatement(this.IterationVariableName, "@Range(1, " + this.IterationSimpleSource + ")", this.GetScopedStatementBlock(null));

            // Of the "expression" entries, only ContextType "variable" maps back to
            // IterationBlockStatement. Any other value becomes the context type of a
            // ContextIterationStatement.
            if (this.ContextType == "variable")
                return new IterationBlockStatement(this.IterationVariableName, this.Source, this.GetScopedStatementBlock(null));
            else
                return new ContextIterationStatement(this.ContextType, this.Source, this.GetScopedStatementBlock(null));
        }

        #endregion
        #region ErrorStatement

        private static TsStatement FromDynamicStatement(ErrorStatement statement) => new TsStatement
        {
            StatementType = "ErrorStatement",
            ShortDescription = new RichDescription("Set execution as ", new Hilite("Failing")).ToHtml()
        };

        private ErrorStatement ToErrorStatement() => new ErrorStatement();

        #endregion
        #region ExecutionDirectiveStatement

        private static TsStatement FromDynamicStatement(ExecutionDirectiveStatement statement)
        {
            // An execution directive becomes a conflated block. A leading "!" on the exclusive
            // token sets ExclusiveGlobal and is removed from ExclusiveToken, and
            // ToConflatedBlockStatement puts it back.
            return new TsStatement
            {
                StatementType = "ConflatedBlockStatement",
                Body = FromStatementBlock(statement.Body),
                RetryCount = statement.RetryCount,
                Asynchronous = statement.Asynchronous,
                AsyncToken = statement.AsyncToken,
                Timeout = (int?)statement.Timeout?.TotalSeconds,
                Exclusive = statement.ExclusiveToken != null,
                ExclusiveGlobal = statement.ExclusiveToken?.StartsWith("!") ?? false,
                ExclusiveToken = statement.ExclusiveToken?.TrimStart('!'),
                ExecutionPolicy = statement.Flags.GetValueOrDefault("executionPolicy"),
                Isolated = statement.Isolation(),
                Credentials = statement.Credentials()
            };
        }

        #endregion
        private static TsStatement FromDynamicStatement(FailStatement statement) => new TsStatement
        {
            StatementType = "FailStatement",
            ShortDescription = "Immediately fail and abort execution"
        };

        private FailStatement ToFailStatement() => new FailStatement();

        #region PredicateStatement

        /// <summary>
        /// The true branch is converted first, because the disabled-block case below returns it
        /// without building a PredicateStatement.
        /// </summary>
        private static TsStatement FromDynamicStatement(PredicateStatement statement)
        {
            var trueStatements = FromStatementBlock(statement.TrueStatements).ToList();

            // A TruePredicate of "false" (any case) with no false branch is how
            // ToConflatedBlockStatement writes a disabled block. It is read back as a conflated
            // block with Disabled set.
            if (statement.Predicate is TruePredicate)
            {
                if (statement.FalseStatements == null || statement.FalseStatements.Statements.Count == 0)
                {
                    if (((TruePredicate)statement.Predicate).Value.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        // When the branch is already a single conflated block, that block is
                        // marked disabled and returned, so no extra nesting level is added.
                        if (trueStatements.Count == 1 && trueStatements[0].StatementType == "ConflatedBlockStatement")
                        {
                            trueStatements[0].Disabled = true;
                            return trueStatements[0];
                        }

                        return new TsStatement
                        {
                            Disabled = true,
                            StatementType = "ConflatedBlockStatement",
                            Body = trueStatements
                        };
                    }
                }
            }

            // An AndPredicate is opened into its separate conditions. Any other predicate becomes
            // a one-item list.
            IEnumerable<TsPredicate> predicates;
            if (statement.Predicate is AndPredicate)
            {
                predicates = ((AndPredicate)statement.Predicate).Values.Select(p => TsPredicate.FromPredicate(p));
            }
            else
            {
                predicates = new TsPredicate[] { TsPredicate.FromPredicate(statement.Predicate) };
            }

            return new TsStatement
            {
                StatementType = "PredicateStatement",
                Predicates = predicates,
                Body = trueStatements,
                AltBody = FromStatementBlock(statement.FalseStatements)
            };
        }

        /// <summary>
        /// With no predicates the statement runs unconditionally. Body becomes an anonymous block,
        /// and a non-empty AltBody runs after it as a second anonymous block.
        /// </summary>
        private Statement ToPredicateStatement()
        {
            var predicates = this.Predicates?.ToList();

            if (predicates == null || predicates.Count == 0)
            {
                var altBody = this.AltBody != null && this.AltBody.Any() ? this.GetScopedStatementBlock(AltBody) : null;
                if (altBody == null)
                {
                    return new AnonymousBlockStatement(this.GetScopedStatementBlock(null));
                }

                return new AnonymousBlockStatement(new ScopedStatementBlock(new Statement[] { new AnonymousBlockStatement(this.GetScopedStatementBlock(null)), new AnonymousBlockStatement(altBody) }));
            }

            Predicate outPredicate;
            // One predicate is used as is, and several are joined with AndPredicate, which undoes
            // the split in FromDynamicStatement.
            if (predicates.Count == 1)
                outPredicate = predicates[0].ToPredicate();
            else
                outPredicate = new AndPredicate(predicates.Select(p => p.ToPredicate()));

            // An empty or null AltBody gives a null false branch, not an empty block.
            return new PredicateStatement(outPredicate, this.GetScopedStatementBlock(null), this.AltBody != null && this.AltBody.Any() ? this.GetScopedStatementBlock(AltBody) : null);
        }

        #endregion
        #region SetContextStatement

        /// <summary>
        /// Merges a chain of nested SetContextStatements into one conflated block. Each recognized
        /// context type (server, role, directory, deployable) fills its own field.
        /// </summary>
        private static TsStatement FromDynamicStatement(SetContextStatement statement)
        {
            var conflatedStatement = new TsStatement
            {
                StatementType = "ConflatedBlockStatement"
            };

            // The variable is declared before it is assigned so the lambda can call itself.
            Func<SetContextStatement, SetContextStatement> conflateContexts = null;
            conflateContexts = setctx =>
            {
                // Context types are compared without case. A type not listed here is not stored,
                // so its value has no TsStatement form.
                if (String.Equals(setctx.ContextType, "server", StringComparison.OrdinalIgnoreCase))
                {
                    conflatedStatement.ServerContextValue = setctx.ContextValue;
                }
                else if (String.Equals(setctx.ContextType, "role", StringComparison.OrdinalIgnoreCase))
                {
                    conflatedStatement.ServerRoleContextValue = setctx.ContextValue;
                }
                else if (String.Equals(setctx.ContextType, "directory", StringComparison.OrdinalIgnoreCase))
                {
                    conflatedStatement.DirectoryContextValue = setctx.ContextValue;
                }
                else if (String.Equals(setctx.ContextType, "deployable", StringComparison.OrdinalIgnoreCase))
                {
                    conflatedStatement.DeployableContextValue = setctx.ContextValue;
                }

                // Recursion goes on only while a body is exactly one SetContextStatement with no
                // description. A described statement would lose its description if merged, so the
                // chain stops there.
                if (setctx.Body.Statements.Count == 1 && String.IsNullOrEmpty(setctx.Body.Statements[0].Description) && setctx.Body.Statements[0] is SetContextStatement)
                    return conflateContexts((SetContextStatement)setctx.Body.Statements[0]);

                return setctx;
            };

            // The innermost merged statement is returned. When a type appears twice in the chain,
            // the inner value overwrites the outer one.
            statement = conflateContexts(statement);

            // A single undescribed ExecutionDirectiveStatement at the bottom of the chain is
            // merged as well. Its settings are copied into the same block, and its body becomes
            // Body.
            if (statement.Body.Statements.Count == 1 && String.IsNullOrEmpty(statement.Body.Statements[0].Description) && statement.Body.Statements[0] is ExecutionDirectiveStatement)
            {
                var stmt = (ExecutionDirectiveStatement)statement.Body.Statements[0];
                conflatedStatement.RetryCount = AH.NullIf(stmt.RetryCount, 0);
                conflatedStatement.Asynchronous = stmt.Asynchronous;
                conflatedStatement.AsyncToken = stmt.AsyncToken;
                conflatedStatement.Timeout = (int?)stmt.Timeout?.TotalSeconds;
                conflatedStatement.Exclusive = stmt.ExclusiveToken != null;
                conflatedStatement.ExclusiveGlobal = stmt.ExclusiveToken?.StartsWith("!") ?? false;
                conflatedStatement.ExclusiveToken = stmt.ExclusiveToken?.TrimStart('!');
                conflatedStatement.ExecutionPolicy = stmt.Flags.GetValueOrDefault("executionPolicy");
                conflatedStatement.Isolated = stmt.Isolation();
                conflatedStatement.Credentials = stmt.Credentials();
                conflatedStatement.Body = FromStatementBlock(stmt.Body);

                return conflatedStatement;
            }

            // With no directive to merge, the innermost context's body becomes Body.
            conflatedStatement.Body = FromStatementBlock(statement.Body);
            return conflatedStatement;
        }

        /// <summary>
        /// Builds nested statements from the inside out. The order is directive, then directory,
        /// server, role and deployable contexts, and finally the disabled wrapper.
        /// ServerContextValue "S" with DirectoryContextValue "D" gives SetContext("server","S",
        /// SetContext("directory","D", Body)).
        /// </summary>
        private Statement ToConflatedBlockStatement()
        {
            Statement result = null;

            // A directive statement is created only when at least one of its settings differs from
            // the default. A null RetryCount is written as 0.
            if ((this.RetryCount > 0) || this.Asynchronous || this.Timeout != null || this.Exclusive || !String.IsNullOrEmpty(this.ExecutionPolicy) || (this.Isolated == true) || !String.IsNullOrWhiteSpace(this.Credentials))
            {
                var directive = new ExecutionDirective
                {
                    RetryCount = this.RetryCount ?? 0
                };

                if (this.Asynchronous)
                {
                    directive.AsyncToken = AH.NullIf(this.AsyncToken, "");
                    directive.Asynchronous = true;
                }

                if (this.Timeout != null)
                {
                    directive.Timeout = TimeSpan.FromSeconds(this.Timeout.Value);
                }

                if (this.Exclusive)
                {
                    // A global exclusive token gets its "!" prefix back, so "lock" becomes
                    // "!lock".
                    if (this.ExclusiveGlobal)
                        directive.ExclusiveToken = "!" + this.ExclusiveToken;
                    else
                        directive.ExclusiveToken = AH.NullIf(this.ExclusiveToken, "");

                    directive.Exclusive = true;
                }

                if (!string.IsNullOrEmpty(this.ExecutionPolicy))
                {
                    directive.Flags["executionPolicy"] = this.ExecutionPolicy;
                }

                if (this.Isolated == true)
                {
                    // The isolation flag is stored with a null value. Its presence is the setting.
                    directive.Flags.Add("isolation", null);
                }

                if (!string.IsNullOrWhiteSpace(this.Credentials))
                {
                    directive.Flags.Add("credentials", this.Credentials);
                }

                result = new ExecutionDirectiveStatement(this.GetScopedStatementBlock(null), directive);
            }

            // Each context that is set wraps whatever has been built so far. When nothing has been
            // built yet, it wraps Body directly.
            if (!String.IsNullOrEmpty(this.DirectoryContextValue))
            {
                result = new SetContextStatement(
                    "directory",
                    this.DirectoryContextValue,
                    result == null ? this.GetScopedStatementBlock(null) : new ScopedStatementBlock(new[] { result })
                );
            }

            if (!String.IsNullOrEmpty(this.ServerContextValue))
            {
                result = new SetContextStatement(
                    "server",
                    this.ServerContextValue,
                    result == null ? this.GetScopedStatementBlock(null) : new ScopedStatementBlock(new[] { result })
                );
            }

            if (!String.IsNullOrEmpty(this.ServerRoleContextValue))
            {
                result = new SetContextStatement(
                    "role",
                    this.ServerRoleContextValue,
                    result == null ? this.GetScopedStatementBlock(null) : new ScopedStatementBlock(new[] { result })
                );
            }

            if (!String.IsNullOrEmpty(this.DeployableContextValue))
            {
                result = new SetContextStatement(
                    "deployable",
                    this.DeployableContextValue,
                    result == null ? this.GetScopedStatementBlock(null) : new ScopedStatementBlock(new[] { result })
                );
            }

            // A disabled block is wrapped in an "if false" predicate, which FromDynamicStatement
            // for PredicateStatement recognizes and turns back into Disabled.
            if (this.Disabled)
            {
                result = new PredicateStatement(
                    new TruePredicate("false"),
                    result == null ? this.GetScopedStatementBlock(null) : new ScopedStatementBlock(new[] { result })
                );
            }

            // With no directive, context or disabled flag, the block becomes a plain
            // AnonymousBlockStatement.
            return result ?? new AnonymousBlockStatement(this.GetScopedStatementBlock(null));
        }
        #endregion
        #region ThrowStatement

        /// <summary>
        /// The error message is kept in LogText, which ToThrowStatement reads back.
        /// </summary>
        private static TsStatement FromDynamicStatement(ThrowStatement statement) => new TsStatement()
        {
            StatementType = "ThrowStatement",
            ShortDescription = "Raise (throw) error and fail execution",
            LogText = statement.ErrorMessage,
        };

        private ThrowStatement ToThrowStatement() => new ThrowStatement(LogText);

        #endregion
        #region TryStatement

        /// <summary>
        /// A null handler becomes an empty AltBody list through FromStatementBlock.
        /// </summary>
        private static TsStatement FromDynamicStatement(TryStatement statement) => new TsStatement
        {
            StatementType = "TryStatement",
            Body = FromStatementBlock(statement.Body),
            AltBody = FromStatementBlock(statement.ErrorHandler)
        };

        /// <summary>
        /// A null AltBody gives an empty error handler. It is passed as an empty list, because
        /// GetScopedStatementBlock treats null as "use Body".
        /// </summary>
        private TryStatement ToTryStatement() => new TryStatement(
            this.GetScopedStatementBlock(null),
            GetScopedStatementBlock(this.AltBody ?? Enumerable.Empty<TsStatement>())
        );

        #endregion
        #region WarnStatement

        /// <summary>
        /// Force is kept as a field for the round trip and is also shown in the description.
        /// </summary>
        private static TsStatement FromDynamicStatement(WarnStatement statement)
        {
            var result = new RichDescription("Set execution as ", new Hilite("Warning"));
            if (statement.Force)
                result.AppendContent(" (", new Hilite("forced"), ")");

            return new TsStatement
            {
                StatementType = "WarnStatement",
                Force = statement.Force,
                ShortDescription = result.ToHtml()
            };
        }

        private WarnStatement ToWarnStatement() => new WarnStatement(this.Force);

        #endregion
        #region NormalStatement

        private static TsStatement FromDynamicStatement(NormalStatement statement) => new TsStatement
        {
            StatementType = "NormalStatement",
            ShortDescription = new RichDescription("Set execution as ", new Hilite("Normal"), " (", new Hilite("forced"), ")").ToHtml()
        };

        private NormalStatement ToNormalStatement() => new NormalStatement();

        #endregion
        #region LogStatement

        /// <summary>
        /// The level is stored by enum name, and the text is used both as LogText and as
        /// LongDescription.
        /// </summary>
        private static TsStatement FromDynamicStatement(LogStatement statement)
        {
            var description = new RichDescription("Log ", new Hilite(statement.Level.ToString()));

            return new TsStatement()
            {
                StatementType = "LogStatement",
                LogLevel = statement.Level.ToString(),
                LogText = statement.Text,
                ShortDescription = description.ToHtml(),
                LongDescription = statement.Text
            };
        }

        private LogStatement ToLogStatement()
        {
            LogLevel logLevel;
            // The parse is case-sensitive. When it fails, logLevel keeps the default value of
            // LogLevel and the statement is still built.
            Enum.TryParse<LogLevel>(this.LogLevel, out logLevel);

            return new LogStatement(logLevel, this.LogText);
        }

        #endregion
        #region NamedTemplate

        /// <summary>
        /// Input and output parameters are kept as separate lists, and the description names each
        /// one. For example, inputs "a" (default "1") and "b" with output "c" are listed as a
        /// (default: 1), b, c (output).
        /// </summary>
        private static TsStatement FromNamedTemplate(NamedTemplate statement)
        {
            var result = new TsStatement
            {
                ShortDescription = new RichDescription("Nested Template ", new Hilite(statement.Name)).ToHtml(),
                StatementType = "NamedTemplate",
                TemplateName = statement.Name,
                TemplateArguments = statement.Parameters.Where(p => !p.Value.IsOut).Select(p => TsArgument.FromTemplateArgumentInfo(p.Value)).ToList(),
                TemplateOutputArguments = statement.Parameters.Where(p => p.Value.IsOut).Select(p => TsArgument.FromTemplateArgumentInfo(p.Value)).ToList(),
                Body = FromStatementBlock(statement.Body)
            };

            if (result.TemplateArguments.Any() || result.TemplateOutputArguments.Any())
            {
                result.LongDescription = new RichDescription("Arguments: ", new ListHilite(result.TemplateArguments.Select(a => new RichDescription(new Hilite(a.Name), string.IsNullOrEmpty(a.Default) ? new RichDescription("") : new RichDescription(" (default: ", new Hilite(a.Default), ")"))).Concat(result.TemplateOutputArguments.Select(a => new RichDescription(new Hilite(a.Name), " (output)"))))).ToHtml();
            }

            return result;
        }

        private NamedTemplate ToNamedTemplate()
        {
            // Entries of any other type are rejected, because ToStatementBlock only sends
            // "NamedTemplate" entries here.
            if (this.StatementType != "NamedTemplate")
                throw new InvalidOperationException("StatementType is " + this.StatementType + ", expected NamedTemplate");

            // Inputs come first, followed by outputs, so the parameter list is rebuilt in that
            // order whatever order it had before.
            return new NamedTemplate(this.TemplateName, this.TemplateArguments.Concat(this.TemplateOutputArguments).Select(t => t.ToTemplateArgumentInfo()), this.GetScopedStatementBlock(null));
        }

        #endregion

        public string ActionName { get; set; }
        /// <summary>
        /// Serialized through DicConverter as an array of one-property objects.
        /// </summary>
        [JsonConverter(typeof(DicConverter))]
        public IDictionary<string, string> Arguments { get; set; }
        public IEnumerable<string> PositionalArguments { get; set; }
        [JsonConverter(typeof(DicConverter))]
        public IDictionary<string, string> OutArguments { get; set; }

        public string VariableName { get; set; }
        public string VariableValue { get; set; }
        public string Token { get; set; }
        public string TemplateName { get; set; }
        public string TemplateLoadError { get; set; }
        /// <summary>
        /// These default to empty sequences, so the template conversions can enumerate them on a
        /// newly created instance.
        /// </summary>
        public IEnumerable<TsArgument> TemplateArguments { get; set; } = Enumerable.Empty<TsArgument>();
        public IEnumerable<TsArgument> TemplateOutputArguments { get; set; } = Enumerable.Empty<TsArgument>();
        /// <summary>
        /// The raw iteration expression, used by "expression" iterations. "role" and "range"
        /// iterations use IterationSimpleSource instead.
        /// </summary>
        public string Source { get; set; }
        public string ContextType { get; set; }
        /// <summary>
        /// One of "role", "range" or "expression". ToIterationStatement treats any other value as
        /// "expression".
        /// </summary>
        public string IterationType { get; set; }
        public string IterationSimpleSource { get; set; }
        public string IterationVariableName { get; set; }
        public int? RetryCount { get; set; }
        public bool Asynchronous { get; set; }
        public string AsyncToken { get; set; }
        /// <summary>
        /// Whole seconds. Converting from the engine's TimeSpan drops the fraction, so 90.7 seconds
        /// becomes 90.
        /// </summary>
        public int? Timeout { get; set; }
        public bool Exclusive { get; set; }
        public bool ExclusiveGlobal { get; set; }
        /// <summary>
        /// Stored without the "!" prefix. ExclusiveGlobal records whether the prefix was there.
        /// </summary>
        public string ExclusiveToken { get; set; }
        public string ExecutionPolicy { get; set; }
        public bool Isolated { get; set; }
        public string Credentials { get; set; }
        /// <summary>
        /// Conditions that ToPredicateStatement joins with AND when there are two or more. Null or
        /// empty makes the statement unconditional.
        /// </summary>
        public IEnumerable<TsPredicate> Predicates { get; set; }
        public string ServerContextValue { get; set; }
        public string ServerRoleContextValue { get; set; }
        public string DirectoryContextValue { get; set; }
        public string DeployableContextValue { get; set; }
        public bool Force { get; set; }
        /// <summary>
        /// The LogLevel enum value's name, parsed back with Enum.TryParse.
        /// </summary>
        public string LogLevel { get; set; }
        /// <summary>
        /// Shared by LogStatement for its text and by ThrowStatement for its error message.
        /// </summary>
        public string LogText { get; set; }
    }
}
