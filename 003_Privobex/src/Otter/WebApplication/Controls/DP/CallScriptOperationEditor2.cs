/*
 * Edits a statement that calls a script, moving it between three forms. CreateModel reads an
 * ActionStatement into a CallScriptOperationModel2. CreateView builds the Knockout-bound form for
 * that model. CreateActionStatement turns the edited model back into a statement. CreateView and
 * CreateModel find the script name the same way: the operation's script language parses the
 * statement, and if that yields nothing the single positional argument is used. When the script
 * declares parameters, the model holds one CallScriptArgument per parameter; otherwise it holds
 * free-text input, output, environment and argument strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Agents;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Data;
using Privobex.Otter.Rafts;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors.Operations;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    internal sealed class CallScriptOperationEditor2 : OperationEditor
    {
        public CallScriptOperationEditor2(Type operationType)
            : base(operationType, NullOperationContext.Instance)
        {
        }
        public override Type ModelType => typeof(CallScriptOperationModel2);
        public Type InfoProviderType { get; }
        /// <summary>
        /// Returns a literal error message instead of a form when the script name cannot be found
        /// or the script fails to load.
        /// </summary>
        public override ISimpleControl CreateView(ActionStatement action)
        {
            var scriptName = null as string;
            var operationType = ExtensionsManager.TryGetOperation(action.ActionName.Namespace, action.ActionName.Name);

            if (operationType != null && typeof(IScriptingOperation).IsAssignableFrom(operationType))
            {
                // An instance of the operation is created only to read its ScriptLanguage, so the
                // operation type needs a public parameterless constructor or
                // Activator.CreateInstance throws.
                var language = ((IScriptingOperation)Activator.CreateInstance(operationType)).ScriptLanguage;
                if (language != null)
                {
                    // Any parsing exception is swallowed here, leaving scriptName null so the
                    // positional fallback below decides; CreateModel makes the same call without a
                    // catch.
                    try
                    {
                        var stmt = language.ReadActionStatement(action);
                        scriptName = stmt.ScriptName;
                    }
                    catch
                    {
                    }
                }
            }

            // very naive fallback to Call-Script which requires one unnamed parameter
            if (scriptName == null && action.PositionalArguments?.Count != 1)
                return new LiteralHtml("Cannot edit this statement; the target script name is not present.", true);

            // have to double-check just in case
            if (scriptName == null)
                scriptName = action.PositionalArguments[0];

            // The raft item of type Script with this name is loaded and described by
            // Scripting.GetScriptInfo; a failed load is reported through LoadError rather than
            // thrown.
            var script = Scripting.GetScriptInfo(RaftItems.GetItem(RaftItemType.Script, scriptName, null));

            if (script.LoadError != null)
            {
                return new LiteralHtml("Cannot edit this statement; " + script.LoadError.Message, true);
            }

            // These are the operation names the script's language uses for the normal, verify and
            // ensure modes; an empty verify or ensure alias hides its mode below.
            var callArgs = Scripting.GetCallOperationAlias(script.Language);
            var verifyArgs = Scripting.GetVerifyOperationAlias(script.Language);
            var ensureArgs = Scripting.GetEnsureOperationAlias(script.Language);

            // Both elements are rendered to HTML strings and used as the label and help text of
            // argumentSlim, so each argument's Name and Description are filled in on the client
            // inside the foreach template.
            var nameField = new KoElement { Attributes = { ["data-bind"] = "text: Name() + ':'" } };
            var descField = new KoElement { Attributes = { ["data-bind"] = "text: Description" } };

            var argumentSlim = new SlimFormField(new LiteralHtml(nameField.ToString()))
            {
                HelpText = new LiteralHtml(descField.ToString())
            };

            // Each argument's text box is bound to that argument's Value, which
            // CreateActionStatement later reads.
            argumentSlim.Controls.Add(new Element("input")
            {
                Attributes = { ["type"] = "text", ["data-bind"] = "planargvalue: Value" }
            });

            var parameters = new SimplePageControl(new SlimFormField("Script name:", scriptName));

            // The mode selector appears only when the language has a verify or an ensure alias;
            // the normal option is always listed, and picking an option writes its alias into the
            // model's ActionName.
            if (!string.IsNullOrEmpty(verifyArgs) || !string.IsNullOrEmpty(ensureArgs))
            {
                parameters.Controls.Add(
                    new SlimFormField("Script execution mode:",
                    new Select(
                        new Option($"Normal ({callArgs})", callArgs),
                        new Option($"Verify desired configuration ({verifyArgs})", verifyArgs) { Visible = !string.IsNullOrEmpty(verifyArgs) },
                        new Option($"Collect & remediate configuration ({ensureArgs})", ensureArgs) { Visible = !string.IsNullOrEmpty(ensureArgs) }
                    )
                    {
                        Attributes = { ["data-bind"] = "value: ActionName" }
                    })
                );
            }

            // Scripts with no declared parameters get free-form fields, one for each flag set in
            // the language's ParameterUsage; for example, Input and Output flags give two
            // textareas. A null Parameters list makes this comparison false and takes the
            // argument-list branch.
            if (script?.Parameters?.Count == 0)
            {
                if (script.Language.ParameterUsage.HasFlag(ScriptParameterUsage.Input))
                {
                    parameters.Controls.Add(
                        new SlimFormField("Input variables:",
                        new Element("textarea")
                        {
                            Attributes = { ["data-bind"] = "planargvalue: InputVariables", ["placeholder"] = "e.g. %( arg1: val1, arg2: val2, ...)" }
                        })
                    );
                }
                if (script.Language.ParameterUsage.HasFlag(ScriptParameterUsage.Output))
                {
                    parameters.Controls.Add(
                        new SlimFormField("Output variables:",
                        new Element("textarea")
                        {
                            Attributes = { ["data-bind"] = "planargvalue: OutputVariables", ["placeholder"] = "e.g. @( var1, var2, var3)" }
                        })
                    );
                }
                if (script.Language.ParameterUsage.HasFlag(ScriptParameterUsage.Environment))
                {
                    parameters.Controls.Add(
                        new SlimFormField("Environment variables:",
                        new Element("textarea")
                        {
                            Attributes = { ["data-bind"] = "planargvalue: EnvironmentVariables", ["placeholder"] = "e.g. %( arg1: val1, arg2: val2, ...)" }
                        })
                    );
                }
                if (script.Language.ParameterUsage.HasFlag(ScriptParameterUsage.Arguments))
                {
                    parameters.Controls.Add(
                        new SlimFormField("Arguments:",
                        new Element("input")
                        {
                            Attributes = { ["type"] = "text", ["data-bind"] = "planargvalue: ArgumentsString", ["placeholder"] = "e.g. /action=DO_DEPLOY --true" }
                        })
                    );
                }
            }
            else
            {
                // One field per entry in the model's Arguments is repeated by the foreach binding,
                // and the note below shows only when that array is empty.
                parameters.Controls.Add(
                    new Div(new KoElement(argumentSlim) { Attributes = { ["data-bind"] = "foreach: Arguments" } })
                    {
                        Class = "argument-container"
                    },
                    new SlimFormField("Parameters:", "This script does not have any input or output parameters.")
                    {
                        Attributes = { ["data-bind"] = "visible: Arguments().length == 0" }
                    }
                );
            }

            return parameters;
        }
        /// <summary>
        /// Returns null instead of a model when the script name cannot be resolved or the script
        /// reports a load error.
        /// </summary>
        protected override object CreateModel(ActionStatement action)
        {
            var scriptName = null as string;
            var operationType = ExtensionsManager.TryGetOperation(action.ActionName.Namespace, action.ActionName.Name);

            if (operationType != null && typeof(IScriptingOperation).IsAssignableFrom(operationType))
            {
                var language = ((IScriptingOperation)Activator.CreateInstance(operationType)).ScriptLanguage;
                if (language != null)
                {
                    // Unlike CreateView, this call is not wrapped in a try block, so an exception
                    // while parsing the statement propagates to the caller.
                    var stmt = language.ReadActionStatement(action);
                    scriptName = stmt.ScriptName;
                }
            }

            // very naive fallback to Call-Script which requires one unnamed parameter
            if (scriptName == null && action.PositionalArguments?.Count != 1)
                return null;

            // have to double-check just in case
            if (scriptName == null)
                scriptName = action.PositionalArguments[0];

            var script = Scripting.GetScriptInfo(RaftItems.GetItem(RaftItemType.Script, scriptName, null));

            if (script.LoadError != null)
            {
                return null;
            }

            // ScriptName comes from the loaded script's FileName, not from the name found in the
            // statement.
            var model = new CallScriptOperationModel2
            {
                ActionName = action.ActionName.FullName,
                ScriptName = script.FileName,
            };

            // Existing values are taken from the InputVariables map by parameter name. For
            // example, "a" set in the map and parameters a and b give a.Value from the map and
            // b.Value null.
            if (script.Parameters.Count > 0)
            {
                // If InputVariables does not parse to a map, the cast gives null and no argument
                // receives a value.
                var inputs = ProcessedString.Parse(action.Arguments.GetValueOrDefault("InputVariables")).Value as MapTextValue;
                var inputsMap = inputs?.Map;

                var args = new List<CallScriptArgument>();
                var outputs = new List<RuntimeValue>();

                foreach (var parameter in script.Parameters)
                {
                    var arg = new CallScriptArgument
                    {
                        DefaultValue = parameter.DefaultValue,
                        Description = parameter.Description,
                        IsOutput = parameter.Usage.HasFlag(ScriptParameterUsage.Output),
                        Name = parameter.Name,
                        Required = !parameter.Optional,
                        IsBooleanOrSwitch = parameter.Type == ScriptParameterType.Switch
                    };

                    // Output parameters are also collected by name to build OutputVariables below.
                    if (arg.IsOutput)
                        outputs.Add(parameter.Name);

                    if (inputsMap != null && inputsMap.TryGetValue(parameter.Name, out var val))
                    {
                        arg.Value = val?.ToString();
                    }

                    args.Add(arg);
                }

                model.Arguments = args;
                // OutputVariables becomes a list value of the output parameter names, replacing
                // anything the statement held.
                model.OutputVariables = ProcessedString.FromRuntimeValue(new RuntimeValue(outputs)).ToString();
                // Keeping Parameters on the model is what makes CreateActionStatement take the
                // per-argument path.
                model.Parameters = script.Parameters;
            }
            else
            {
                // Parameterless scripts keep the statement's four raw strings, which the free-form
                // fields in CreateView edit.
                model.InputVariables = action.Arguments.GetValueOrDefault("InputVariables");
                model.OutputVariables = action.Arguments.GetValueOrDefault("OutputVariables");
                model.EnvironmentVariables = action.Arguments.GetValueOrDefault("EnvironmentVariables");
                model.ArgumentsString = action.Arguments.GetValueOrDefault("Arguments");
            }

            return model;
        }
        /// <summary>
        /// Takes one of three paths. With declared parameters and a scripting language, the
        /// language builds the statement. With declared parameters but no language, the arguments
        /// are packed into InputVariables and OutputVariables. With no parameters, the raw strings
        /// are passed through.
        /// </summary>
        public override ActionStatement CreateActionStatement(QualifiedName actionName, object _model)
        {
            var model = (CallScriptOperationModel2)_model;

            // A null or empty Parameters list goes straight to the raw-string statement at the
            // end.
            if (model.Parameters?.Any() ?? false)
            {
                var operationType = ExtensionsManager.TryGetOperation(actionName.Namespace, actionName.Name);
                if (operationType != null && typeof(IScriptingOperation).IsAssignableFrom(operationType))
                {
                    var language = ((IScriptingOperation)Activator.CreateInstance(operationType)).ScriptLanguage;
                    if (language != null)
                    {
                        // Names are compared ignoring case, so two arguments differing only in
                        // case collapse and the later value wins; arguments with null values are
                        // still included.
                        var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        
                        // Arguments must be non-null on this path, which CreateModel guarantees by
                        // filling it whenever Parameters is non-empty.
                        foreach (var arg in model.Arguments)
                        {
                            arguments[arg.Name] = arg.Value;
                        }

                        return language.GetActionStatement(
                            new ScriptStatementInfo(model.ScriptName, arguments, operationType),
                            null
                        );
                    }
                }

                // This is reached when the action is not a scripting operation or its language is
                // null.
                var dict = new Dictionary<string, TextValueFragment>();
                var outputs = new List<TextValueFragment>();
                foreach (var param in model.Parameters)
                {
                    // Arguments are matched to parameters ignoring case. Every output parameter's
                    // name is written; parameters with no matching argument get no input.
                    var arg = model.Arguments.FirstOrDefault(a => string.Equals(a.Name, param.Name, StringComparison.OrdinalIgnoreCase));
                    if (param.Usage.HasFlag(ScriptParameterUsage.Output))
                        outputs.Add(ProcessedString.Parse(param.Name).Value);
                    // Arguments with null or empty values are left out of the map, and Add throws
                    // if the same argument name is added twice.
                    if (!string.IsNullOrEmpty(arg?.Value))
                    {
                        dict.Add(arg.Name, ProcessedString.Parse(arg.Value).Value);
                    }
                }

                // The script name is the sole positional argument, which is what the positional
                // fallback in CreateModel and CreateView reads back.
                return new ActionStatement(
                    QualifiedName.Parse(model.ActionName),
                    new Dictionary<string, string>
                    {
                        ["Arguments"] = model.ArgumentsString,
                        ["EnvironmentVariables"] = model.EnvironmentVariables,
                        ["InputVariables"] = new ProcessedString(new MapTextValue(dict)).ToString(),
                        ["OutputVariables"] = new ProcessedString(new ArrayTextValue(outputs)).ToString()
                    },
                    new[] { model.ScriptName }
                );
            }

            // The free-form strings are written back unchanged, including nulls for fields the
            // form never showed.
            return new ActionStatement
            (
                QualifiedName.Parse(model.ActionName),
                new Dictionary<string, string>
                {
                    ["Arguments"] = model.ArgumentsString,
                    ["EnvironmentVariables"] = model.EnvironmentVariables,
                    ["InputVariables"] = model.InputVariables,
                    ["OutputVariables"] = model.OutputVariables
                },
                new[] { model.ScriptName }
            );
        }

        /// <summary>
        /// Its property names match the data-bind expressions in CreateView, such as ActionName,
        /// Arguments and InputVariables, so renaming one breaks the binding.
        /// </summary>
        public class CallScriptOperationModel2
        {
            public string ActionName { get; set; }
            public string ScriptName { get; set; }
            /// <summary>
            /// Used only when Parameters is non-empty; otherwise the four string properties carry
            /// the values.
            /// </summary>
            public IEnumerable<CallScriptArgument> Arguments { get; set; }
            public string InputVariables { get; set; }
            public string OutputVariables { get; set; }
            public string ArgumentsString { get; set; }
            public string EnvironmentVariables { get; set; }
            public IEnumerable<ScriptParameterInfo> Parameters { get; set; }
        }
    }
}
