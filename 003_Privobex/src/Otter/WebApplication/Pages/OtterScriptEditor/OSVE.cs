/*
 * Converts a parsed OtterScript processor result into the tree of OsveScript and OsveStatement
 * objects that the visual editor renders. BuildOsveScript is the entry point. It turns compile
 * errors into message strings. Otherwise it maps templates and then top-level statements through
 * BuildOsveStatement, and splits the script's extra headers into a description and the remaining
 * headers. BuildOsveStatement casts each statement to dynamic so that the runtime picks the
 * BuildOsveStatementDyanmic overload for its concrete type, then attaches the statement's own
 * description. Block overloads recurse through BuildOsveStatementList, and every method is static
 * and builds new objects without shared state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Diagnostics;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    public sealed class OSVE
    {
        /// <summary>
        /// Produces either an error-only OsveScript, when the processor returned no script, or one
        /// with statements, headers and an optional description.
        /// </summary>
        public static OsveScript BuildOsveScript(ScriptProcessorOutput output)
        {
            if (output.Script == null)
                return new OsveScript() { CompilationErrors = output.Errors.Select(e => string.Format("[{0}] Line {1}: {2}", e.Level, e.LineNumber ?? -1, e.Message)) };
            
            OsveScript tsScript = new OsveScript();
            try
            {
                // Templates come first, then top-level statements, and a null Templates collection
                // counts as empty. ToList forces every conversion to run inside the try, so a
                // failure in any overload is caught here rather than later while the page renders.
                tsScript.Statements = (output.Script.Templates?.Select(s => BuildOsveStatement(s.Value)) ?? Enumerable.Empty<OsveStatement>()).Concat(output.Script.Statements.Select(BuildOsveStatement)).ToList();
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged. The exception message goes back to the user in
                // CompilationErrors.
                Logger.Log (MessageLevel.Error, "Fatal OtterScript Visual Editor Error", "OtterVSE", ex.StackTrace);
                // Statements is never assigned on this path because the assignment above did not
                // finish. The early return also skips header and description processing.
                tsScript.CompilationErrors = new string[] { "[ERROR] The visual editor crashed while trying to process a (valid/compiled) script with the following message:", 
                                                            ex.Message ?? "Null ex.Message",
                                                            "The full stack trace has been logged; please submit this script text, and the stack trace in your error log support.example, as this should never happen."};
                return tsScript;
            }

            // Separate description from additional headers.

            StringBuilder sb = new StringBuilder();
            var additionalHeaders = new List<string>();
            
            // Each header goes to exactly one place: it is dropped, appended to the description,
            // or kept as an additional header.
            foreach (var header in output.AdditionalHeaders)
            {
                // The UseTextMode header (matched case-insensitively) and any ScriptTemplate=
                // header are left out entirely, so the editor never shows them as headers.
                if (string.Equals(header, "UseTextMode", StringComparison.OrdinalIgnoreCase) || header.StartsWith("ScriptTemplate=", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Each "Description " header adds one trimmed line, so several description headers
                // join in order, separated by newlines. For example, "Description   Deploy app "
                // contributes "Deploy app".
                if (header.StartsWith("Description ", StringComparison.OrdinalIgnoreCase))
                    sb.AppendLine(header.Substring("Description ".Length).Trim());
                else
                    additionalHeaders.Add(header);

            }

            tsScript.AdditionalHeaders = additionalHeaders;

            // Description stays unassigned when no description header was found, rather than being
            // set to an empty string.
            if (sb.Length > 0)
                tsScript.Description = sb.ToString();

            return tsScript;
        }
        

        /// <summary>
        /// Public entry point for one statement. It is called for top-level statements and, through
        /// BuildOsveStatementList, for the statements of every nested block.
        /// </summary>
        public static OsveStatement BuildOsveStatement(Statement statement)
        {
            if (statement == null)
                throw new ArgumentNullException("statement");

            // cast to dynamic because then the DLR will automatically figure out WHAT BuildOsveStatementDyanmic 
            // to call

            OsveStatement tss = BuildOsveStatementDyanmic((dynamic)statement);

            // Non-empty descriptions are attached after conversion, so every overload gets the
            // same treatment.
            if (!String.IsNullOrWhiteSpace(statement.Description))
            {
                // Block types show the first description line as their title. Other types already
                // have a generated ShortDescription, so their whole description goes into
                // AdditionalComments.
                if (tss.StatementType == "GeneralBlock" || tss.StatementType == "IfElseBlock" || tss.StatementType == "ForEachBlock" || tss.StatementType == "TryCatchBlock")
                {
                    // The limit of 2 splits only at the first newline. For example, "Copy
                    // files\nfrom staging\nthen restart" gives ShortDescription "Copy files" and
                    // AdditionalComments "from staging\nthen restart". Trim also removes a
                    // trailing carriage return from CRLF text.
                    var selection = statement.Description.Split(new char[] { '\n' }, 2);

                    tss.ShortDescription = selection[0].Trim();
                    if (selection.Length > 1)
                        tss.AdditionalComments = selection[1];
                }
                else
                {
                    tss.AdditionalComments = statement.Description;
                }
            }

            return tss;
        }


        /// <summary>
        /// Copies a template argument's name, type text, out flag and default value into the
        /// editor's argument model. CreateOsveArgument is used for NamedTemplate parameters.
        /// </summary>
        internal static OsveArgument CreateOsveArgument(TemplateArgumentInfo arg)
        {
            return new OsveArgument
            {
                Name = arg.Name.Name,
                Type = arg.Name.Type.ToString(),
                IsOut = arg.IsOut,
                Default = arg.DefaultValue
            };
        }

        /// <summary>
        /// Overload for action calls. It looks up the operation type, builds HTML descriptions,
        /// then rearranges arguments using the operation's attributes so the editor shows them
        /// under their default or preferred names.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(ActionStatement statement)
        {
            Privobex.Documentation.ExtendedRichDescription desc;
            // The lookup uses the original action name. The rewrite below keeps ActionName, so the
            // result still matches the rewritten statement.
            Type opType = ExtensionsManager.TryGetOperation(statement.ActionName.Namespace, statement.ActionName.Name);
            
            // look for hacky Ensure("blah").ps1 calls
            if (string.Equals(statement.ActionName.Name, "PSCall", StringComparison.OrdinalIgnoreCase)
             || string.Equals(statement.ActionName.Name, "PSVerify", StringComparison.OrdinalIgnoreCase)
             || string.Equals(statement.ActionName.Name, "PSEnsure", StringComparison.OrdinalIgnoreCase))
            {
                // For PSCall, PSVerify and PSEnsure, a first positional argument that does not end
                // in ".ps1" (a case-sensitive check) gets that suffix. All named arguments are
                // then folded into one map-valued Parameters argument.
                var arg0 = statement.PositionalArguments.FirstOrDefault();
                if (arg0?.EndsWith(".ps1") != true)
                {
                    // When there is no positional argument, arg0 is null and becomes just ".ps1".
                    arg0 += ".ps1";
                    // Each named argument value is parsed as a processed string. The resulting map
                    // is written back as a single Parameters value, which the scripting branch
                    // below can read with removeArgAsMapText.
                    var parametersText = new MapTextValue(statement.Arguments.ToDictionary(a => a.Key, a => ProcessedString.Parse(a.Value).Value));
                    
                    // construct a fake statement to mung around OSVE format
                    statement = new ActionStatement(
                        statement.ActionName, 
                        new Dictionary<string,string> 
                        { 
                            { "Parameters", new ProcessedString(parametersText).ToString() } 
                        }, 
                        new[] { arg0 },
                        null);
                }
            }

            if (opType == null)
                desc = new ExtendedRichDescription(new RichDescription(string.Format("ERROR: Action {0} not found", statement.ActionName)));
            else
                desc = Operation.GetDescription(opType, statement, null);

            // Arguments and OutArguments leave out entries with empty values, and
            // FirstPositionalArgument is the first non-empty positional argument. These
            // dictionaries use the default case-sensitive key comparison, which the ContainsKey
            // checks below rely on.
            var tss = new OsveStatement
            {
                StatementType = "ActionStatement",
                ActionName = statement.ActionName.FullName,
                Arguments = statement.Arguments.Where(a => !string.IsNullOrEmpty(a.Value)).ToDictionary(a => a.Key, a => a.Value),
                FirstPositionalArgument = statement.PositionalArguments.Where(a => !string.IsNullOrEmpty(a)).FirstOrDefault(),
                OutArguments = statement.OutArguments.Where(o => !string.IsNullOrEmpty(o.Value.ToString())).ToDictionary(o => o.Key, o => o.Value.ToString()),
                ShortDescription = desc.ShortDescription.ToHtml(),
                LongDescription = desc.LongDescription?.ToHtml()
            };

            if (opType == null)
                return tss;

            // If the operation implements ITemplateContainer<T>, property attributes are read from
            // T, taking the first match in GetInterfaces order. Otherwise they are read from the
            // operation type itself.
            Type getPropertyContainer(Type operationType)
            {
                // look for an ITemplateContainer<T> first
                return operationType
                    .GetInterfaces()
                    .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ITemplateContainer<>))
                    .Select(t => t.GetGenericArguments()[0])
                    .FirstOrDefault()
                    ?? operationType; // or just use the Operation
            }


            /* convert default property to FirstPositionalArgument */

            var props = getPropertyContainer(opType);

            // The container's DefaultProperty names the property that the editor shows as the
            // positional argument.
            var defaultPropName = props.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
            if (defaultPropName != null)
            {
                // Only the first ScriptAlias of the default property is checked.
                var defaultPropAlias = props.GetProperty(defaultPropName)?.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault()?.Alias;
                // If that alias was passed as a named argument, its value moves to
                // FirstPositionalArgument, replacing any positional value taken above. For
                // example, a default property aliased "Name" turns "Name: x" into the positional
                // "x".
                if (defaultPropAlias != null && tss.Arguments.ContainsKey(defaultPropAlias))
                {
                    tss.FirstPositionalArgument = tss.Arguments[defaultPropAlias];
                    tss.Arguments.Remove(defaultPropAlias);
                }
            }

            // removeArg looks up the property on opType, not on the container type chosen above.
            // It returns null when there is no preferred alias or no argument under it. Otherwise
            // it removes the argument so it is not shown twice.
            string removeArg(string propName)
            {
                var alias = ScriptAliasAttribute.GetPreferredScriptAlias(opType.GetProperty(propName))?.Alias;
                if (string.IsNullOrEmpty(alias) || !tss.Arguments.ContainsKey(alias))
                    return null;
                var retVal = tss.Arguments[alias];
                tss.Arguments.Remove(alias);
                return retVal;
            }
            // removeArgAsMapText yields a dictionary only when the removed text parses as a map. A
            // missing argument is parsed as an empty string, and that or any non-map value gives
            // null.
            Dictionary<string, string> removeArgAsMapText(string propName)
            {
                var value = ProcessedString.Parse(removeArg(propName) ?? string.Empty).Value as MapTextValue;
                return value?.Map?.ToDictionary(k => k.Key, v => v.Value.ToString() ?? string.Empty);
            }

            /* look at the script/scripted stuff */
            if (typeof(IScriptingOperation).IsAssignableFrom(opType))
            {
                // Scripting operations get their arguments, environment, input, output and
                // parameters pulled into dedicated fields. Whatever remains stays in Arguments.
                tss.ScriptArguments = removeArg("Arguments");
                tss.ScriptEnvironmentVariables = removeArgAsMapText("EnvironmentVariables");
                tss.ScriptInputVariables = removeArgAsMapText("InputVariables");
                // OutputVariables must parse as an array to be used. Any other value, or a missing
                // one, leaves ScriptOutputVariables null.
                tss.ScriptOutputVariables = (ProcessedString.Parse(removeArg("OutputVariables") ?? string.Empty).Value as ArrayTextValue)?.Items.Select(i => i.ToString());
                tss.ScriptParameters = removeArgAsMapText("Parameters");
            }

            /* update non-script operation args to use their preferred script aliases */
            else
            {
                // For each argument, this finds the first property that lists the argument's key
                // among its aliases (case-insensitive) but has a different preferred alias.
                // Properties without a preferred alias never match. For example, a property
                // aliased "Src" and "Source" with preferred alias "Source" turns argument "Src"
                // into "Source".
                var propsToConvert =
                    from argument in tss.Arguments
                    let relevantProp = (
                        from p in props.GetProperties()
                        select new { ScriptAliases = p.GetCustomAttributes<ScriptAliasAttribute>(), PreferredAlias = ScriptAliasAttribute.GetPreferredScriptAlias(p)?.Alias }
                    ).FirstOrDefault(
                        p => (p.ScriptAliases?.Any(a => a.Alias.Equals(argument.Key, StringComparison.OrdinalIgnoreCase)) ?? false)
                          && p.PreferredAlias?.Equals(argument.Key, StringComparison.OrdinalIgnoreCase) == false
                    )
                    where relevantProp != null
                    select new { Argument = argument, PreferredScriptAlias = relevantProp.PreferredAlias };
                
                // The query reads tss.Arguments lazily, so it is materialized before the
                // dictionary is changed, because changing a Dictionary while enumerating it
                // throws. Add also throws if the preferred alias is already a key, and
                // BuildOsveScript would catch that and report it.
                foreach (var item in propsToConvert.ToList())
                {
                    tss.Arguments.Add(item.PreferredScriptAlias, item.Argument.Value);
                    tss.Arguments.Remove(item.Argument.Key);
                }
            }


            return tss;
        }



        /// <summary>
        /// An anonymous block becomes a plain GeneralBlock with its converted body and no options.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(AnonymousBlockStatement statement)
        {
            return new OsveStatement()
            {
                StatementType = "GeneralBlock",
                Body = BuildOsveStatementList(statement.Body),
            };
        }
        /// <summary>
        /// A variable assignment keeps its target expression, its raw value, and whether it is
        /// global, for the editor's fields.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(AssignVariableStatement statement)
        {
            var tss = new OsveStatement();
            tss.StatementType = "AssignVariableStatement";
            tss.VariableName = statement.TargetExpression;
            tss.VariableValue = statement.VariableValue;
            tss.GlobalVariableAssignment = statement.Mode == VariableAssignmentMode.Global;

            // Only the global mode adds the "(global)" marker to the generated text.
            tss.ShortDescription = new RichDescription(
                "Set " + (statement.Mode == VariableAssignmentMode.Global ? " (global) " : ""),
                new Hilite(statement.TargetExpression),
                " to ",
                new Hilite(AH.CoalesceString(statement.VariableValue, "empty string"))
            ).ToHtml();
            return tss;
        }
        /// <summary>
        /// Empty or null tokens get fixed text. Otherwise the token is highlighted in the
        /// description.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(AwaitStatement statement)
        {
            var tss = new OsveStatement();
            tss.StatementType = "AwaitStatement";
            tss.Token = statement.Token;
            tss.ShortDescription = String.IsNullOrEmpty(statement.Token) ? "Wait for asynchronous operations to complete" : new RichDescription("Wait for ", new Hilite(statement.Token), " asynchronous operations to complete").ToHtml();
            return tss;
        }
        /// <summary>
        /// A module call is described by its qualified name plus a list of all arguments.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(CallTemplateStatement statement)
        {
            var tss = new OsveStatement();
            tss.StatementType = "CallTemplateStatement";
            tss.ShortDescription = new RichDescription(
                "Call module ",
                new Hilite(statement.QualifiedTemplateName.FullName)
            ).ToHtml();
            // The long description lists every argument, including those with empty values. The
            // Arguments dictionary below drops empty ones.
            tss.LongDescription = new RichDescription(new ListHilite(
                statement.Arguments.Select(a => new RichDescription(new Hilite(a.Key), "=", new Hilite(a.Value)))
            )).ToHtml(); 
            tss.TemplateName = statement.QualifiedTemplateName.FullName;
            tss.Arguments = statement.Arguments.Where(a => !string.IsNullOrEmpty(a.Value)).ToDictionary(a => a.Key, a => a.Value);
            tss.OutArguments = statement.OutArguments.Where(o => !string.IsNullOrEmpty(o.Value.ToString())).ToDictionary(o => o.Key, o => o.Value.ToString());
            return tss;
        }
        /// <summary>
        /// A context iteration becomes a "role" loop over servers when its source is a
        /// ServersInRole call. Any other source becomes a general "expression" loop that keeps the
        /// raw source text.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(ContextIterationStatement statement)
        {
            var parsed = ProcessedString.Parse(statement.Source)?.Value as FunctionTextValue;

            // The function name match is case-insensitive. A source that does not parse to a
            // function value goes to the expression branch.
            if (parsed != null && string.Equals(parsed.FunctionName.Name, "ServersInRole", StringComparison.OrdinalIgnoreCase))
            {
                // ForEach Server In Role ( xyz ) {}

                var rolename = parsed.Arguments.Length == 1 ? parsed.Arguments[0].ToString() : string.Empty;
                var tss = new OsveStatement();
                tss.StatementType = "ForEachBlock";
                tss.IterationType = "role";
                tss.ContextType = "server";
                tss.IterationSimpleSource = rolename;
                tss.Body = BuildOsveStatementList(statement.Body);
                tss.LongDescription = new RichDescription(
                    "Iterate servers in role ",
                    new Hilite(rolename)
                ).ToHtml();

                return tss;
            }
            else
            {
                // ForEach Deployable in Directory ( xyz ) as x {}
                var tss = new OsveStatement();
                tss.StatementType = "ForEachBlock";
                tss.IterationType = "expression";
                tss.ContextType = statement.ContextType;
                tss.Source = statement.Source;
                tss.Body = BuildOsveStatementList(statement.Body);
                tss.LongDescription = new RichDescription(
                    "Iterate ",
                    new Hilite(statement.Source),
                    " as current ",
                    new Hilite(statement.ContextType)
                ).ToHtml();
                return tss;
            }
        }

        /// <summary>
        /// A global declaration is shown as a global assignment, and a null value becomes an empty
        /// string. Only top-level statements reach this overload, because BuildOsveStatementList
        /// filters these declarations out of nested blocks.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(DeclareGlobalStatement statement)
        {
            return BuildOsveStatementDyanmic(new AssignVariableStatement(statement.VariableName, statement.VariableValue ?? string.Empty, VariableAssignmentMode.Global));
        }

        private static OsveStatement BuildOsveStatementDyanmic(IterationBlockStatement statement)
        {
            // ForEach Variable ( range(1,x) ) into $empty {}
            var parsed = ProcessedString.Parse(statement.Source)?.Value as FunctionTextValue;
            // Only a Range call with exactly two arguments whose first renders as "1" becomes a
            // simple range loop. For example, range(1, 10) gives IterationSimpleSource "10", while
            // range(0, 10) falls through to the expression form.
            if (parsed != null && string.Equals(parsed.FunctionName.Name, "Range", StringComparison.OrdinalIgnoreCase) && parsed.Arguments.Length == 2 && ((object)parsed.Arguments[0]).ToString() == "1")
            {
                var arg = ((object)parsed.Arguments[1]).ToString();
                var tss = new OsveStatement();
                tss.StatementType = "ForEachBlock";
                tss.IterationType = "range";
                tss.IterationSimpleSource = arg;
                tss.IterationVariableName = statement.IterationVariableName.ToString();
                tss.Body = BuildOsveStatementList(statement.Body);
                tss.LongDescription = new RichDescription(
                    "Iterate from 1 to ",
                    new Hilite(arg),
                    " into ",
                    new Hilite(statement.IterationVariableName.ToString())
                ).ToHtml();
                return tss;

            }
            else
            {
                // This general variable loop keeps the raw source expression and the target
                // variable for editing.
                var tss = new OsveStatement();
                tss.StatementType = "ForEachBlock";
                tss.ContextType = "variable";
                tss.IterationType = "expression";
                tss.IterationVariableName = statement.IterationVariableName.ToString();
                tss.Source = statement.Source;
                tss.Body = BuildOsveStatementList(statement.Body);
                tss.LongDescription = new RichDescription(
                    "Iterate ",
                    new Hilite(statement.Source),
                    " into ",
                    new Hilite(statement.IterationVariableName.ToString())
                ).ToHtml();
                return tss;
            }
        }
        /// <summary>
        /// An error statement gets a fixed description and carries no other data.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(ErrorStatement statement)
        {
            var tss = new OsveStatement();
            tss.StatementType = "ErrorStatement";
            tss.ShortDescription = new RichDescription(
                "Set execution as ",
                new Hilite("Failing")
            ).ToHtml();
            return tss;
        }
        /// <summary>
        /// An execution directive becomes a GeneralBlock that carries its options.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(ExecutionDirectiveStatement statement)
        {
            // Timeout is whole seconds, with any fraction dropped, so 90.7 s becomes 90. An
            // exclusive token starting with "!" sets ExclusiveGlobal and is stored without the
            // "!", so "!deploy" becomes "deploy". Isolated depends only on whether the "isolation"
            // flag is present, not on its value.
            return new OsveStatement
            {
                StatementType = "GeneralBlock",
                Body = BuildOsveStatementList(statement.Body),
                RetryCount = statement.RetryCount,
                Asynchronous = statement.Asynchronous,
                AsyncToken = statement.AsyncToken,
                Timeout = (int?)statement.Timeout?.TotalSeconds,
                Exclusive = statement.ExclusiveToken != null,
                ExclusiveGlobal = statement.ExclusiveToken?.StartsWith("!") ?? false,
                ExclusiveToken = statement.ExclusiveToken?.TrimStart('!'),
                Isolated = statement.Flags.ContainsKey("isolation"),
                Credentials = statement.Flags.GetValueOrDefault("credentials")
            };
        }

        /// <summary>
        /// A fail statement gets fixed text and carries no other data.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(FailStatement statement)
        {
            return new OsveStatement
            {
                StatementType = "FailStatement",
                ShortDescription = "Immediately fail and abort execution"
            };
        }

        /// <summary>
        /// Maps conditionals to IfElseBlock, except that "if false" with no else branch is shown as
        /// a disabled block.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(PredicateStatement statement)
        {
            var trueStatements = BuildOsveStatementList(statement.TrueStatements);
            // The false-predicate check is case-insensitive. An else branch that is null or empty
            // still counts as absent.
            if (string.Equals((statement.Predicate as TruePredicate)?.Value, "false", StringComparison.OrdinalIgnoreCase) && (statement.FalseStatements == null || statement.FalseStatements.Statements.Length == 0))
            {
                // "if $false { }" // OtterScipt equivalent of Disabled
                if (trueStatements.Count == 1 && trueStatements[0].StatementType == "GeneralBlock")
                {
                    // When the only true statement is already a GeneralBlock, that block is
                    // flagged Disabled and returned directly instead of being wrapped in another
                    // block.
                    trueStatements[0].Disabled = true;
                    return trueStatements[0];
                }

                return new OsveStatement
                {
                    Disabled = true,
                    StatementType = "GeneralBlock",
                    Body = trueStatements
                };
            }

            IEnumerable<OsvePredicate> predicates;
            if (string.Equals((statement.Predicate as TruePredicate)?.Value, "true", StringComparison.OrdinalIgnoreCase))
            {
                predicates = Enumerable.Empty<OsvePredicate>(); // the template disables statements if predicates is empty, which is what we want for true
            }
            else if (statement.Predicate is AndPredicate)
            {
                // An AND predicate is split into one OsvePredicate per operand, so the editor
                // lists them as separate conditions.
                predicates = ((AndPredicate)statement.Predicate).Values.Select(p => OsvePredicate.FromPredicate(p));
            }
            else
            {
                predicates = new OsvePredicate[] { OsvePredicate.FromPredicate(statement.Predicate) };
            }

            return new OsveStatement
            {
                StatementType = "IfElseBlock",
                Predicates = predicates,
                Body = trueStatements,
                AltBody = BuildOsveStatementList(statement.FalseStatements)
            };
        }
        /// <summary>
        /// Collapses a chain of nested context statements into one GeneralBlock that holds one
        /// field per context type. It also absorbs a single execution directive found inside the
        /// chain.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(SetContextStatement statement)
        {
            // collapse multiple contexts
            // ForEach Server ( @Servers ) into $y { ExecutionDirective ( Isolated ) { ForEach Directory ( Items ( $x ) ) as $x { Copy-Object  $x AppDirectory } } }
            var generalBlock = new OsveStatement { StatementType = "GeneralBlock" };

            // Each call records the current context, then follows a body made of exactly one
            // undescribed SetContextStatement. Because the captured statement variable is
            // reassigned, it points at the innermost context when the recursion ends. A context
            // type seen again deeper in the chain overwrites the earlier value, and unknown
            // context types set nothing.
            void traverseAndMungeSetContexts()
            {
                if (string.Equals(statement.ContextType, "server", StringComparison.OrdinalIgnoreCase))
                    generalBlock.ServerContextValue = statement.ContextValue;
                else if (string.Equals(statement.ContextType, "role", StringComparison.OrdinalIgnoreCase))
                    generalBlock.ServerRoleContextValue = statement.ContextValue;
                else if (string.Equals(statement.ContextType, "directory", StringComparison.OrdinalIgnoreCase))
                    generalBlock.DirectoryContextValue = statement.ContextValue;
                else if (string.Equals(statement.ContextType, "deployable", StringComparison.OrdinalIgnoreCase))
                    generalBlock.DeployableContextValue = statement.ContextValue;

                // what was formerly considered a context now sits within a context block...
                if (statement.Body.Statements.Length == 1 && (string.IsNullOrEmpty(statement.Body.Statements[0].Description)))
                {
                    // A nested statement that has a description, or a body with more than one
                    // statement, stops the chain so that its text is not lost.
                    var mySctx = statement.Body.Statements[0] as SetContextStatement;
                    if (mySctx != null)
                    {
                        statement = mySctx;
                        traverseAndMungeSetContexts();
                    }
                }
            }
            traverseAndMungeSetContexts();

            // ... then finally ManySetContextStatements should have one statement in the body which is an ExecutionDirective
            // or a bunch of contextless crap
            if (statement.Body.Statements.Length == 1 && (string.IsNullOrEmpty(statement.Body.Statements[0].Description)))
            {
                // An undescribed, lone execution directive in the innermost body has its retry,
                // async, isolation, token and timeout settings copied onto the block. Its body
                // then becomes the block body.
                var mySxd = statement.Body.Statements[0] as ExecutionDirectiveStatement;
                if (mySxd != null)
                {
                    generalBlock.RetryCount = AH.NullIf(mySxd.RetryCount, 0);
                    generalBlock.Asynchronous = mySxd.Asynchronous;
                    generalBlock.Isolated = mySxd.Flags.ContainsKey("isolation");
                    generalBlock.AsyncToken = mySxd.AsyncToken;
                    generalBlock.Timeout = (int?)mySxd.Timeout?.TotalSeconds;
                    generalBlock.Body = BuildOsveStatementList(mySxd.Body);
                    return generalBlock;
                }
            }

            // Otherwise the innermost context's body is converted directly.
            generalBlock.Body = BuildOsveStatementList(statement.Body);
            return generalBlock;
        }

        /// <summary>
        /// The error message is kept in LogText so the editor can edit it.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(ThrowStatement statement)
        {
            return new OsveStatement
            {
                StatementType = "ThrowStatement",
                ShortDescription = "Raise (throw) error and fail execution",
                LogText = statement.ErrorMessage
            };
        }

        /// <summary>
        /// The error handler becomes AltBody, the same field an else branch uses.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(TryStatement statement)
        {
            return new OsveStatement
            {
                StatementType = "TryCatchBlock",
                Body = BuildOsveStatementList(statement.Body),
                AltBody = BuildOsveStatementList(statement.ErrorHandler)
            };
        }
        /// <summary>
        /// The Force flag is kept and adds "(forced)" to the description.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(WarnStatement statement)
        {
            var tss = new OsveStatement();
            tss.StatementType = "WarnStatement";
            tss.Force = statement.Force;

            var setexec = new RichDescription("Set execution as ", new Hilite("Warning"));
            if (statement.Force)
                setexec.AppendContent(" (", new Hilite("forced"), ")");

            tss.ShortDescription = setexec.ToHtml();
            return tss;
        }
        /// <summary>
        /// A normal statement always describes itself as forced, and carries no other data.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(NormalStatement statement)
        {
            var tss = new OsveStatement();
            tss.StatementType = "NormalStatement";
            tss.ShortDescription = new RichDescription(
                "Set execution as ",
                new Hilite("Normal"), 
                " (",
                new Hilite("forced"),
                ")"
            ).ToHtml();
            return tss;
        }
        /// <summary>
        /// LogText keeps the raw text for editing. LongDescription is the same text HTML-encoded,
        /// so markup inside a log message is displayed, not interpreted.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(LogStatement statement)
        {
            var desc = new RichDescription(
                "Log ",
                new Hilite(statement.Level.ToString())
            );
            return new OsveStatement
            {
                StatementType = "LogStatement",
                LogLevel = statement.Level.ToString(),
                LogText = statement.Text,
                ShortDescription = desc.ToHtml(),
                LongDescription = HttpUtility.HtmlEncode(statement.Text)
            };
        }
        /// <summary>
        /// Loop-control and return statements carry only a type and fixed text.
        /// </summary>
        private static OsveStatement BuildOsveStatementDyanmic(BreakStatement statement)
        {
            return new OsveStatement
            {
                StatementType = "BreakStatement",
                ShortDescription = new RichDescription("Break out of loop").ToHtml()
            };
        }
        private static OsveStatement BuildOsveStatementDyanmic(ContinueStatement statement)
        {
            return new OsveStatement
            {
                StatementType = "ContinueStatement",
                ShortDescription = new RichDescription("Continue at next iteration").ToHtml()
            };
        }
        private static OsveStatement BuildOsveStatementDyanmic(ReturnStatement statement)
        {
            return new OsveStatement
            {
                StatementType = "ReturnStatement",
                ShortDescription = new RichDescription("Return from script").ToHtml()
            };
        }


        /// <summary>
        /// Converts a module (template) declaration. BuildOsveScript and BuildOsveStatementList
        /// call this overload by static type, not through the dynamic dispatch.
        /// </summary>
        public static OsveStatement BuildOsveStatement(NamedTemplate statement)
        {
            IList<OsveArgument> toTsArgument2List(IReadOnlyDictionary<string, TemplateArgumentInfo> arguments) => arguments.Values.Select(a => CreateOsveArgument(a)).ToList();
            var outStatement = new OsveStatement();
            outStatement.ShortDescription = new RichDescription("OtterScript Module ", new Hilite(statement.Name)).ToHtml();
            outStatement.StatementType = "NamedTemplate";
            outStatement.TemplateName = statement.Name;
            // Parameters keep the order in which the dictionary enumerates its values.
            outStatement.TemplateParameters = toTsArgument2List(statement.Parameters);
            outStatement.Body = BuildOsveStatementList(statement.Body);
            
            // A module with no parameters gets no long description.
            if (outStatement.TemplateParameters.Any())
            {
                // Each parameter shows "(output)" when it is an out argument, nothing when it has
                // no default, "(empty string)" for an empty default, and otherwise its default.
                // For example, "port" with default "80" renders as "port (default: 80)".
                outStatement.LongDescription = new RichDescription(
                    "Arguments: ",
                    new ListHilite(
                        from a in outStatement.TemplateParameters
                        select new RichDescription(
                            new Hilite(a.Name),
                            a.IsOut ? (object)"(output)" :
                                (a.Default == null ? new RichDescription("") :
                                new RichDescription(" (default: ", new Hilite(a.Default == string.Empty ? "(empty string)" : a.Default), ")"))
                        )
                    ))
                .ToHtml();
            }

            return outStatement;
        }

        /// <summary>
        /// A null block gives an empty list. Nested templates come before the block's statements.
        /// DeclareGlobalStatement is dropped here, while BuildOsveScript's top-level statements
        /// keep it.
        /// </summary>
        private static IList<OsveStatement> BuildOsveStatementList(ScopedStatementBlock block)
        {
            var templates = block?.Templates?.Select(t => BuildOsveStatement(t.Value)) ?? Enumerable.Empty<OsveStatement>();
            var rhs = block?.Statements.Where(s => !(s is DeclareGlobalStatement)).Select(BuildOsveStatement) ?? Enumerable.Empty<OsveStatement>();
            return templates.Concat(rhs).ToList();
        }
    }
}
