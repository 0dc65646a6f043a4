/*
 * Holds the script editor's flat, settable model of one statement and turns it into the execution
 * engine's statement tree. ToStatement dispatches on the StatementType string. Simple statements
 * are built directly from the matching properties. Block types build nested statements whose Body
 * and AltBody children are converted recursively through ToStatementBlock. ToStatementBlock sends
 * children marked NamedTemplate to ToNamedTemplate and all others back to ToStatement, so a
 * NamedTemplate entry is only accepted inside a body list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    /// <summary>
    /// Every property is settable and most start as null, so each conversion branch supplies its
    /// own fallbacks for the few properties it reads.
    /// </summary>
    public sealed class OsveStatement
    {
        /// <summary>
        /// For action statements, renders the action name, a space and the highlighted first
        /// positional argument as HTML. When there is no positional argument an empty string takes
        /// its place, which leaves a trailing space. Otherwise ShortDescription is returned
        /// unchanged.
        /// </summary>
        public string ComputedActionDescription
        {
            get
            {
                if (this.ActionName != null)
                    return new RichDescription(new object[] { this.ActionName, " ", this.FirstPositionalArgument == null ? (object)string.Empty : (object)new Hilite(this.FirstPositionalArgument) }).ToHtml();

                return this.ShortDescription;
            }
        }

        public string ShortDescription { get; set; }
        public string LongDescription { get; set; }
        public string AdditionalComments { get; set; }

        public IEnumerable<OsveStatement> Body { get; set; }
        public IEnumerable<OsveStatement> AltBody { get; set; }
        public IEnumerable<OsvePredicate> Predicates { get; set; }

        public string ActionName { get; set; }
        public string FirstPositionalArgument { get; set; }

        /// <summary>
        /// Read only when the named operation implements IScriptingOperation; ToActionStatement
        /// writes each non-empty one into the arguments under the script alias of the operation's
        /// matching property.
        /// </summary>
        public string ScriptArguments { get; set; }
        public IDictionary<string, string> ScriptEnvironmentVariables { get; set; }
        public IDictionary<string, string> ScriptInputVariables { get; set; }
        public IEnumerable<string> ScriptOutputVariables { get; set; }
        public IDictionary<string, string> ScriptParameters { get; set; }

        public string VariableName { get; set; }
        public string VariableValue { get; set; }
        public bool GlobalVariableAssignment { get; set; }

        public string Token { get; set; }

        public string TemplateName { get; set; }
        public IEnumerable<OsveArgument> TemplateParameters { get; set; }

        public string Source { get; set; }
        public string ContextType { get; set; }
        public string IterationVariableName { get; set; }
        public string IterationType { get; set; }
        public string IterationSimpleSource { get; set; }

        public int? RetryCount { get; set; }
        /// <summary>
        /// Discriminator read by ToStatement and ToStatementBlock; the default makes a new instance
        /// an action statement.
        /// </summary>
        public string StatementType { get; set; } = "ActionStatement";

        public bool Asynchronous { get; set; }
        public string AsyncToken { get; set; }
        /// <summary>
        /// In seconds; any non-null value, including zero, makes a general block emit an execution
        /// directive.
        /// </summary>
        public int? Timeout { get; set; }
        public bool Exclusive { get; set; }
        public  bool ExclusiveGlobal { get; set; }
        public string ExclusiveToken { get; set; }
        public bool Isolated { get; set; }
        public string Credentials { get; set; }
        public string ServerContextValue { get; set; }
        public string ServerRoleContextValue { get; set; }
        public string DirectoryContextValue { get; set; }
        public string DeployableContextValue { get; set; }
        public bool Disabled { get; set; }

        public bool Force { get; set; }

        public string LogLevel { get; set; }
        public string LogText { get; set; }

        /// <summary>
        /// Entries with null or empty values are dropped on conversion, so clearing a field removes
        /// the argument.
        /// </summary>
        public IDictionary<string, string> Arguments { get; set; } = new Dictionary<string, string>();
        public IDictionary<string, string> OutArguments { get; set; } = new Dictionary<string, string>();
        public IEnumerable<string> Tags { get; set; } = Enumerable.Empty<string>();

        public string IconUrl { get; set; }
        public string IconClass { get; set; }

        public Statement ToStatement()
        {
            Statement result = null;

            // Each branch reads only its own properties; fallbacks such as "MyVar", an empty value
            // or the Debug log level keep a half-filled row convertible.
            if (this.StatementType == "ActionStatement")
                result = this.ToActionStatement();

            else if (this.StatementType == "AssignVariableStatement")
                result = new AssignVariableStatement(this.VariableName ?? "MyVar", this.VariableValue ?? "", this.GlobalVariableAssignment ? VariableAssignmentMode.Global : VariableAssignmentMode.Local);

            else if (this.StatementType == "AwaitStatement")
                result = new AwaitStatement(this.Token);

            else if (this.StatementType == "CallTemplateStatement")
                result = this.ToCallTemplateStatement();

            else if (this.StatementType == "ErrorStatement")
                result = new ErrorStatement();

            else if (this.StatementType == "FailStatement")
                result = new FailStatement();

            else if (this.StatementType == "ThrowStatement")
                result = new ThrowStatement(this.LogText);

            else if (this.StatementType == "WarnStatement")
                result = new WarnStatement(this.Force);

            else if (this.StatementType == "NormalStatement")
                result = new NormalStatement();

            else if (this.StatementType == "LogStatement")
                result = new LogStatement((LogLevel)Enum.Parse(typeof(LogLevel), this.LogLevel ?? "Debug"), this.LogText ?? "");

            else if (this.StatementType == "BreakStatement")
                result = new BreakStatement();

            else if (this.StatementType == "ContinueStatement")
                result = new ContinueStatement();

            else if (this.StatementType == "ReturnStatement")
                result = new ReturnStatement();
            
            // Simple statements take AdditionalComments verbatim as their description;
            // ShortDescription is ignored for them.
            if (result != null)
            {
                result.Description = this.AdditionalComments;
            }
            
            // Reached only when no simple type matched; block conversions recurse into children,
            // so an exception from any nested child surfaces from this call.
            if (result == null)
            {
                if (this.StatementType == "GeneralBlock")
                    result = CreateStatementFromGeneralBlock();

                else if (this.StatementType == "IfElseBlock")
                    result = CreateStatementFromIfBlock();

                else if (this.StatementType == "ForEachBlock")
                    result = CreateStatementFromForBlock();
                
                else if (this.StatementType == "TryCatchBlock")
                    result = new TryStatement(ToStatementBlock(this.Body), ToStatementBlock(this.AltBody));

                if (result != null)
                {
                    // Worked cases: both empty gives null. ShortDescription "Deploy" with comments
                    // "Retry on failure" gives "Deploy", a newline, then "Retry on failure".
                    // Comments alone keep a leading newline, so the first description line is
                    // empty.
                    if (string.IsNullOrEmpty(this.ShortDescription) && string.IsNullOrEmpty(this.AdditionalComments))
                    {
                        result.Description = null;
                    }
                    else if (string.IsNullOrEmpty(this.ShortDescription))
                    {
                        result.Description = Environment.NewLine + this.AdditionalComments;
                    }
                    else if (string.IsNullOrEmpty(this.AdditionalComments))
                    {
                        result.Description = this.ShortDescription;
                    }
                    else
                    {
                        result.Description = this.ShortDescription + Environment.NewLine + this.AdditionalComments;
                    }
                }
            }
            
            // Any unrecognised StatementType ends here, including NamedTemplate, which only
            // ToNamedTemplate accepts.
            if (result == null)
                throw new ArgumentOutOfRangeException(nameof(this.StatementType));

            return result;
        }

        /// <summary>
        /// Throws InvalidOperationException when ActionName is null, before any lookup is made.
        /// </summary>
        private ActionStatement ToActionStatement()
        {
            if (this.ActionName == null)
                throw new InvalidOperationException($"{nameof(this.ActionName)} is null");

            // A null Arguments dictionary becomes an empty one so the script helpers below can
            // still add to it; if it stays empty, null is passed to the statement.
            var argsDic = this.Arguments?.Where(a => !string.IsNullOrEmpty(a.Value)).ToDictionary(a => a.Key, a => a.Value) ?? new Dictionary<string, string>();

            var qualifiedName = QualifiedName.Parse(this.ActionName);
            // If the lookup yields null, IsAssignableFrom returns false and the script properties
            // are ignored.
            var opType = ExtensionsManager.TryGetOperation(qualifiedName.Namespace, qualifiedName.Name);

            if (typeof(IScriptingOperation).IsAssignableFrom(opType))
            {
                // These must run after argsDic is built because the local functions write into it;
                // a script value replaces any plain argument already stored under the same alias.
                AddScriptArguments("Arguments", this.ScriptArguments);
                AddScriptDictionary("EnvironmentVariables", this.ScriptEnvironmentVariables);
                AddScriptDictionary("InputVariables", this.ScriptInputVariables);
                AddScriptList("OutputVariables", this.ScriptOutputVariables);
                AddScriptDictionary("Parameters", this.ScriptParameters);
            }

            // Out arguments stay null when OutArguments is null, unlike the in-arguments, and
            // their values are parsed as runtime variable names.
            return new ActionStatement(
                this.ActionName,
                argsDic.Count == 0 ? null : argsDic,
                !string.IsNullOrEmpty(this.FirstPositionalArgument) ? new[] { this.FirstPositionalArgument } : Enumerable.Empty<string>(),
                this.OutArguments?.Where(o => !string.IsNullOrEmpty(o.Value)).ToDictionary(o => o.Key, o => RuntimeVariableName.Parse(o.Value))
            );

            // Looks up the preferred script alias of the operation property named propName and
            // stores value under it; an empty value or a missing alias adds nothing.
            void AddScriptArguments(string propName, string value)
            {
                if (string.IsNullOrEmpty(value))
                    return;

                var name = ScriptAliasAttribute.GetPreferredScriptAlias(opType.GetProperty(propName))?.Alias;
                if (string.IsNullOrEmpty(name))
                    return;

                argsDic[name] = value;
            }

            // Each value is parsed as a processed string, the parsed values are wrapped in one map
            // value, and its string form becomes the argument; lists below get the same treatment
            // as an array value.
            void AddScriptDictionary(string propName, IDictionary<string, string> dic)
            {
                if (dic == null || dic.Count <= 0)
                    return;

                var processedDic = dic.ToDictionary(k => k.Key, k => ProcessedString.Parse(k.Value).Value);

                AddScriptArguments(propName, new ProcessedString(new MapTextValue(processedDic)).ToString());
            }

            void AddScriptList(string propName, IEnumerable<string> list)
            {
                if (list == null || !list.Any())
                    return;

                var processedList = list.Select(i => ProcessedString.Parse(i).Value);

                AddScriptArguments(propName, new ProcessedString(new ArrayTextValue(processedList)).ToString());
            }
        }

        /// <summary>
        /// Unlike actions, a null Arguments or OutArguments passes null straight through, and no
        /// script properties are read.
        /// </summary>
        private CallTemplateStatement ToCallTemplateStatement()
        {
            var t = QualifiedName.Parse(this.TemplateName);

            var templateArgDic = this.Arguments?.Where(a => !string.IsNullOrEmpty(a.Value)).ToDictionary(a => a.Key, a => a.Value);


            var templateOutArgDic = this.OutArguments?.Where(a => !string.IsNullOrEmpty(a.Value))
                                                      .ToDictionary(a => a.Key, a => RuntimeVariableName.Parse(a.Value));

            return new CallTemplateStatement(t, templateArgDic, templateOutArgDic);
        }

        /// <summary>
        /// Accepts only StatementType NamedTemplate, otherwise throws InvalidOperationException. A
        /// null TemplateParameters is replaced on this instance by an empty list, and a null Body
        /// yields an empty block.
        /// </summary>
        public NamedTemplate ToNamedTemplate()
        {
            if (this.StatementType != "NamedTemplate")
                throw new InvalidOperationException();

            if (this.TemplateParameters == null)
                this.TemplateParameters = new List<OsveArgument>();

            return new NamedTemplate(
                this.TemplateName,
                this.TemplateParameters.Select(t => t.ToTemplateArgumentInfo()),
                ToStatementBlock(this.Body ?? new List<OsveStatement>())
            );
        }

        private Statement CreateStatementFromForBlock()
        {
            // Role iteration sets the server context over @ServersInRole of the given source;
            // IterationVariableName is not used.
            if (this.IterationType == "role")

                return new ContextIterationStatement("server", $"@ServersInRole({this.IterationSimpleSource})", ToStatementBlock(this.Body));
            
            else if (this.IterationType == "range" && !string.IsNullOrEmpty(this.IterationVariableName))

                return new IterationBlockStatement(this.IterationVariableName, $"@Range(1, {this.IterationSimpleSource})", ToStatementBlock(this.Body));
            
            else if (this.IterationType == "expression" && this.ContextType == "variable" && !string.IsNullOrEmpty(this.IterationVariableName) && !string.IsNullOrEmpty(this.Source))

                return new IterationBlockStatement(this.IterationVariableName, this.Source, ToStatementBlock(this.Body));

            else if (this.IterationType == "expression" && !string.IsNullOrEmpty(this.ContextType) && !string.IsNullOrEmpty(this.Source))

                return new ContextIterationStatement(this.ContextType, this.Source, ToStatementBlock(this.Body));

            // if we get this far, just default to a Range(n) iteration

            return new IterationBlockStatement(this.IterationVariableName ?? "$i", $"@Range(1, {this.IterationSimpleSource ?? "3"})", ToStatementBlock(this.Body));
        }

        /// <summary>
        /// Zero predicates give a TruePredicate built from "true", one predicate is used as is, and
        /// several are combined with AndPredicate. The else block is passed only when AltBody has
        /// at least one statement; otherwise it is null.
        /// </summary>
        private Statement CreateStatementFromIfBlock()
        {
            var predicateList = this.Predicates?.ToList();
            Predicate predicate;
            if (predicateList == null || predicateList.Count == 0)
            {
                predicate = new TruePredicate("true");
            }
            else if (predicateList.Count == 1)
            {
                predicate = predicateList[0].ToPredicate();
            }
            else
            {
                var list = predicateList.Select(p => p.ToPredicate());

                predicate = new AndPredicate(list);
            }

            return new PredicateStatement(predicate, ToStatementBlock(this.Body), this.AltBody?.Any() == true ? ToStatementBlock(this.AltBody) : null);
        }

        /// <summary>
        /// Wraps the converted Body in layers, innermost first: execution directive, then
        /// directory, server, role and deployable contexts, then the disabled guard.
        /// GetBodyForStatements reads body at the moment it is called, so each layer wraps whatever
        /// the earlier steps produced, and reordering the steps reorders the nesting. With no
        /// layers the body becomes a plain anonymous block.
        /// </summary>
        private Statement CreateStatementFromGeneralBlock()
        {
            Statement body = null;

            // A null RetryCount compares false; ExclusiveGlobal or AsyncToken alone do not create
            // a directive.
            var needsDirective = this.RetryCount > 0 || this.Asynchronous || this.Timeout != null || this.Exclusive || this.Isolated || !string.IsNullOrWhiteSpace(this.Credentials);

            if (needsDirective)
            {
                var directive = new ExecutionDirective { RetryCount = this.RetryCount ?? 0 };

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
                    // Example: ExclusiveToken "deploy" with ExclusiveGlobal set becomes "!deploy";
                    // a null token gives just "!".
                    if (this.ExclusiveGlobal)
                        directive.ExclusiveToken = "!" + this.ExclusiveToken;
                    else
                        directive.ExclusiveToken = AH.NullIf(this.ExclusiveToken, "");

                    directive.Exclusive = true;
                }

                if (this.Isolated)
                    directive.Flags.Add("isolation", null);

                if (!string.IsNullOrWhiteSpace(this.Credentials))
                    directive.Flags.Add("credentials", this.Credentials);
                
                body = new ExecutionDirectiveStatement(GetBodyForStatements(), directive);
            }

            // Example: with both DirectoryContextValue and ServerContextValue set, the result is a
            // server context containing a directory context containing the body.
            if (!string.IsNullOrEmpty(this.DirectoryContextValue))
                body = new SetContextStatement("directory", this.DirectoryContextValue, GetBodyForStatements());

            if (!string.IsNullOrEmpty(this.ServerContextValue))
                body = new SetContextStatement("server", this.ServerContextValue, GetBodyForStatements());

            if (!string.IsNullOrEmpty(this.ServerRoleContextValue))
                body = new SetContextStatement("role", this.ServerRoleContextValue, GetBodyForStatements());

            if (!string.IsNullOrEmpty(this.DeployableContextValue))
                body = new SetContextStatement("deployable", this.DeployableContextValue, GetBodyForStatements());

            // Wraps everything built so far in a predicate statement built from "false" with no
            // else block, so the statements stay in the script.
            if (this.Disabled)
                body = new PredicateStatement(new TruePredicate("false"), GetBodyForStatements(), null);


            return body ?? new AnonymousBlockStatement(GetBodyForStatements());



            ScopedStatementBlock GetBodyForStatements()
            {
                return body != null ? new ScopedStatementBlock(body) : ToStatementBlock(this.Body);
            }
        }

        /// <summary>
        /// Templates become the block's templates and all other entries its statements, each kept
        /// in their original order; a null list gives an empty block.
        /// </summary>
        private static ScopedStatementBlock ToStatementBlock(IEnumerable<OsveStatement> tsstatements)
        {
            if (tsstatements == null)
                return new ScopedStatementBlock(Enumerable.Empty<Statement>());

            var templates = tsstatements.Where(s => s.StatementType == "NamedTemplate")
                                        .Select(s => s.ToNamedTemplate());
            var statements = tsstatements.Where(s => s.StatementType != "NamedTemplate")
                                         .Select(s => s.ToStatement());

            return new ScopedStatementBlock(statements, templates);
        }
    }
}
