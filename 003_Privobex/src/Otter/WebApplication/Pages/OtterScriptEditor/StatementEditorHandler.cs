/*
 * Builds the HTML form that the visual editor shows in a dialog when a statement is edited. The
 * posted statement's StatementType selects one builder. Each builder returns an Output holding the
 * dialog title, the rendered form, and a help path and hash; unknown types get a "not implemented"
 * error box. The forms carry data-bind attributes (value, checked, visible, osve_list and others)
 * that name properties of the client's statement model, so names such as VariableName or Arguments
 * must match that model. ActionStatement is the involved case: it reflects over operation
 * properties, or reads a script's parameters, to emit one field per argument.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Mapping;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Pages.Scripts;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using AH = Privobex.AH;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    internal sealed partial class VisualPlanEditor2Page
    {
        [CanonicalUrl("/osve/get-statement-editor")]
        internal sealed class StatementEditorHandler : SimpleHandler
        {
            protected override string ResponseContentType => "application/json";
            protected override void ProcessRequest(Privobex.Web.AhHttpContext context)
            {
                var ser = JsonSerializer.CreateDefault();
                // A null deserialization result becomes InvalidDataException.
                var request = ser.Deserialize<Input>(new JsonTextReader(new StreamReader(context.Request.InputStream))) ?? throw new InvalidDataException();

                // Related types such as Error/Warn/Normal share one form whose select binds
                // StatementType, so the user can switch between them in place. Unmatched types map
                // to a delegate that returns null.
                var handlerFunc = request.Statement.StatementType switch
                {
                    "ActionStatement" => new Func<Input, Output>(ActionStatement),
                    "AssignVariableStatement" => new Func<Input, Output>(AssignVariableStatement),
                    "AwaitStatement" => new Func<Input, Output>(AwaitStatement),
                    "CallTemplateStatement" => new Func<Input, Output>(CallTemplateStatement),
                    "NormalStatement" or "ErrorStatement" or "WarnStatement" => new Func<Input, Output>(ErrorOrWarnOrNormalStatement),
                    "ThrowStatement" or "FailStatement" => new Func<Input, Output>(FailOrThrowStatement),
                    "ForEachBlock" => new Func<Input, Output>(ForEachBlock),
                    "GeneralBlock" => new Func<Input, Output>(GeneralBlock),
                    "IfElseBlock" => new Func<Input, Output>(IfElseBlock),
                    "LogStatement" => new Func<Input, Output>(LogStatement),
                    "NamedTemplate" => new Func<Input, Output>(NamedTemplate),
                    "TryCatchBlock" => new Func<Input, Output>(TryCatchBlock),
                    "BreakStatement" or "ContinueStatement" => new Func<Input, Output>(BreakOrContinueStatement),
                    "ReturnStatement" => new Func<Input, Output>(ReturnStatement),
                    _ => new Func<Input, Output>(_ => null)
                };
            
                // A null Output, including the fallback's, is replaced by an error form titled
                // "Not Implemented".
                ser.Serialize(context.Response.Output, handlerFunc(request) ?? new Output("Not Implemented", InfoBox.Error((request.Statement.StatementType + " is not implemented")), "", ""));
            }

            /// <summary>
            /// Picks one of four outcomes: an error when the operation cannot be loaded, a script
            /// form for scripting operations, an error for operations with custom argument mapping,
            /// and otherwise one field per operation property. The local functions capture
            /// operationType and input and are only called after the null check near the end.
            /// </summary>
            private static Output ActionStatement(Input input)
            {
                // For an operation implementing ITemplateContainer<T>, fields come from T's
                // properties; otherwise they come from the operation type.
                static Type getPropertyContainer(Type by)
			    {
                    //Retrieve Arguments type from a templated operation
				    return by.GetInterfaces()
                        .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() is { } generic && typeof(Privobex.Extensibility.ITemplateContainer<>) == generic)
                        .Select(t => t.GetGenericArguments()[0])
                        .FirstOrDefault() ?? by;
			    }

                string title = "Edit " + input.Statement.ActionName + " Operation";
                var name = Privobex.ExecutionEngine.QualifiedName.Parse(input.Statement.ActionName);
                var operationType = ExtensionsManager.TryGetOperation(name.Namespace, name.Name);

                static (PropertyInfo Property, OperationParameterInfo param) getProperty(PropertyInfo propInfo)
                    => (propInfo, OperationParameterInfo.Get(propInfo));

                // A property becomes a field only if it can be read and written, has a
                // ScriptAlias, and is not Undisclosed, not Browsable(false) and not
                // EditorBrowsable Never.
                bool propertyFilter(PropertyInfo propInfo) {
                    if (!propInfo.CanRead || !propInfo.CanWrite)
                        return false;
                    if (!propInfo.IsDefined(typeof(ScriptAliasAttribute)))
                        return false;
                    if (propInfo.IsDefined(typeof(UndisclosedAttribute)))
                        return false;
                    if (propInfo.GetCustomAttribute<BrowsableAttribute>()?.Browsable == false)
                        return false;
                    if (propInfo.GetCustomAttribute<EditorBrowsableAttribute>()?.State == EditorBrowsableState.Never)
                        return false;
                    return true;
                }

                // Creates a throwaway operation instance only to read its script language. The
                // named script is looked up as a Script item, then as an Operations item, then as
                // a module; the latter two are read as OtterScript. Declared parameters each get a
                // field bound into ScriptParameters; without declared parameters, generic fields
                // follow the language's parameter usage flags.
                Output ScriptingOperation()
                {
                    var language = (((IScriptingOperation)Activator.CreateInstance(operationType)).ScriptLanguage);
                    if (language == null)
                    {
                        return new Output(
                            title,
                            InfoBox.Error(
                                "The operation named ",
                                new B(input.Statement.ActionName),
                                " uses an unknown scripting language."
                            ),
                            "",
                            ""
                        );
                    }

                    ScriptStatementInfo statementInfo;
                    ScriptInfo scriptInfo;
                    try
                    {
                        // Any exception from converting the statement, reading it or loading the
                        // item becomes an error form showing the exception message.
                        statementInfo = language.ReadActionStatement((Privobex.ExecutionEngine.ActionStatement)input.Statement.ToStatement());
                        var scriptLoadResult = RaftItems.GetItem(RaftItemId.TryParse(RaftItemType.Script, statementInfo.ScriptName));
                        if (scriptLoadResult.Exists)
                        {
                            scriptInfo = Scripting.GetScriptInfo(scriptLoadResult);
                        }
                        else
                        {
                            scriptLoadResult = RaftItems.GetItem(RaftItemId.TryParse(RaftItemType.Operations, statementInfo.ScriptName));
                            if (!scriptLoadResult.Exists)
                                scriptLoadResult = RaftItems.GetItem(RaftItemId.TryParse(RaftItemType.Templates, statementInfo.ScriptName));

                            if (!scriptLoadResult.Exists)
                            {
                                // A missing item is represented as a ScriptInfo carrying the
                                // error, which the LoadError check below turns into an error form.
                                // The name in the message comes from the last lookup tried, the
                                // module one.
                                scriptInfo = new ScriptInfo(new ArgumentException("Script " + scriptLoadResult.RaftItemId.ToScopedString() + " does not exist."));
                            }
                            else
                            {
                                // Operations items and modules are both parsed with the .otter
                                // language info.
                                scriptInfo = Scripting.GetLanguageInfo(".otter").GetScriptInfo(scriptLoadResult.Item);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        return new Output(
                            title,
                            InfoBox.Error(
                                ex.Message
                            ),
                            "",
                            ""
                        );
                    }

                    if (scriptInfo.LoadError != null)
                    {
                        return new Output(
                               title,
                               InfoBox.Error(
                                   scriptInfo.LoadError.Message
                               ),
                               "",
                               ""
                        );
                    }

                    var output = new SimplePageControl(new SlimFormField("Script name:", statementInfo.ScriptName));
                    // With no declared parameters, the language flags decide which generic fields
                    // appear, each bound to the operation argument that aliasFor resolves.
                    // Example: a language with only InputParameters and OutputParameters gets just
                    // those two text areas.
                    if (scriptInfo.Parameters.Count == 0)
                    {
                        if (scriptInfo.Language.ParameterUsage.HasFlag(ScriptParameterUsage.InputParameters))
                            output.Controls.Add(new SlimFormField("Input variables:", createTextArea(required: false, placeholder: "e.g. %( arg1: val1, arg2: val2, ...)", bindArgumentValue: aliasFor("InputVariables"))));
                        if (scriptInfo.Language.ParameterUsage.HasFlag(ScriptParameterUsage.OutputParameters))
                            output.Controls.Add(new SlimFormField("Output variables:", createTextArea(required: false, placeholder: "e.g. @( var1, var2, var3)", bindArgumentValue: aliasFor("OutputVariables"))));
                        if (scriptInfo.Language.ParameterUsage.HasFlag(ScriptParameterUsage.EnvironmentVariables))
                            output.Controls.Add(new SlimFormField("Environment variables:", createTextArea(required: false, placeholder: "e.g. %( arg1: val1, arg2: val2, ...)", bindArgumentValue: aliasFor("EnvironmentVariables"))));
                        if (scriptInfo.Language.ParameterUsage.HasFlag(ScriptParameterUsage.ArgumentStrings))
                            output.Controls.Add(new SlimFormField("Arguments:", createTextInput(placeholder: "e.g. /action=DO_DEPLOY --true", bindArgumentValue: aliasFor("Arguments"))));
                    }
                    else
                    {
                        foreach (var param in scriptInfo.Parameters)
                        {
                            // A parameter is required unless Optional, shows its default value as
                            // placeholder, and offers its suggestable values as a static
                            // autocomplete list.
                            var input = createTextInput(required: !param.Optional, pattern: param.ValidationExpression, placeholder: param.DefaultValue, builtInAutoCompleteListName: null, staticAutoCompleteList: param.SuggestableValues)
                                .BindDicValue("ScriptParameters", param.Name);

                            output.Controls.Add(new SlimFormField(param.Name + ":", input) { Category = param.Category, HelpText = (LiteralHtml)param.Description });
                        }
                    }
                    return new Output(title, output, "", "");
                }
                // Properties that pass propertyFilter are sorted by DisplayIndex, where a missing
                // attribute counts as 0, so unindexed fields come before any with a positive
                // index. OrderBy is stable, so ties keep the order GetProperties returned.
                Output StandardOperation()
                {
                    var parameters = getPropertyContainer(operationType)
                        .GetProperties()
                        .Where(propInfo => propertyFilter(propInfo))
                        .Select(propInfo => getProperty(propInfo))
                        .OrderBy(k => k.param.DisplayIndex)
                        .Select(m => m.param);

                    var operationEditor = new SimplePageControl();
                    foreach (var param in parameters)
                    {
                        Element input;
                        // Multiline fields and any property assignable to IEnumerable<string> get
                        // a text area. This check comes before IsOutput, so an output collection
                        // also gets a text area.
                        if (param.FieldEditMode == Privobex.Web.FieldEditMode.Multiline || param.PropertyType.IsAssignableTo(typeof(IEnumerable<string>))) //Using text areas by default for collections now
                        {
                            input = createTextArea(required: param.IsRequired, placeholder: param.PlaceholderText);
                        }
                        else if (param.IsOutput)
                        {
                            // An output needs a variable reference: a leading $, @ or % followed
                            // by at least one character, e.g. $Result.
                            input = createTextInput(required: param.IsRequired, pattern: "^[$@%].+$", placeholder: AH.CoalesceString(param.PlaceholderText, "e.g. $MyVarName"));
                        }
                        else 
                        { 
                            // When the property has a suggestion provider, the list name is the
                            // property name, which the auto-complete handler resolves through
                            // OperationArgument. Otherwise the static list derived from bool, enum
                            // or static values is used.
                            input = createTextInput(required: param.IsRequired, pattern: param.ValidationRegEx, placeholder: param.PlaceholderText, builtInAutoCompleteListName: param.HasSuggestionProvider ? param.PropertyName : null, staticAutoCompleteList: param.StaticAutoCompleteList);
                            if (param.FieldEditMode == Privobex.Web.FieldEditMode.Password)
                                input.SetTypeAttribute("password");
                            if (param.FieldEditMode == Privobex.Web.FieldEditMode.File || param.FieldEditMode == Privobex.Web.FieldEditMode.Directory)
                            {
                                bool getFiles = param.FieldEditMode == Privobex.Web.FieldEditMode.File;
                                // The file browser binding receives an object literal that says
                                // whether to list files or only directories.
                                input.AddDataBind("osve_filebrowser", "{ files: " + (getFiles ? "true" : "false") + " }");
                            }
                        }
                        // The default property binds to FirstPositionalArgument, so it is written
                        // positionally. Outputs go to OutArguments and other inputs to Arguments,
                        // both keyed by script alias.
                        if (param.IsDefaultProperty)
                        {
                            input.BindValue("FirstPositionalArgument");
                        }
                        else if (param.IsOutput)
                        {
                            input.BindDicValue("OutArguments", param.ScriptAlias);
                        }
                        else
                        {
                            input.BindDicValue("Arguments", param.ScriptAlias);
                        }

                        operationEditor.Controls.Add(new SlimFormField(param.DisplayName + ":", input) { Category = param.Category, HelpText = new LiteralHtml(param.HelpText, false) });
                    }

                    return new Output(title, operationEditor, "/reference/operations", "");
                }

                if (operationType == null)
                {
                    return new Output(
                        title,
                        InfoBox.Error(
                            "An operation named ",
                            new B(input.Statement.ActionName),
                            " could not be loaded."
                        ),
                        "",
                        ""
                    );
                }
                // Scripting operations are checked before ICustomArgumentMapper, so a type
                // implementing both gets the script form.
                if (typeof(IScriptingOperation).IsAssignableFrom(operationType))
                {
                    return ScriptingOperation();
                }

                if (typeof(ICustomArgumentMapper).IsAssignableFrom(operationType))
                {
                    return new Output(
                       title,
                       InfoBox.Error(
                           input.Statement.ActionName + " is not supported in the Visual Editor; please edit in code mode."
                       ),
                       "",
                       ""
                   );
                }

                return StandardOperation();
                // Uses the property's preferred script alias, falling back to the given property
                // name. Example: aliasFor("Arguments") returns the alias declared on Arguments, or
                // "Arguments" if it declares none.
                string aliasFor(string propertyName) => ScriptAliasAttribute.GetPreferredScriptAlias(operationType.GetProperty(propertyName))?.Alias ?? propertyName;
            }
            /// <summary>
            /// The variable name must start with $, @ or %; the checkbox binds
            /// GlobalVariableAssignment.
            /// </summary>
            private static Output AssignVariableStatement(Input a) {
                return new Output("Edit Set Variable Statement", new SimplePageControl(
                    new SlimFormField("Variable name:", createTextInput("VariableName", pattern: "^[$@%].+$", required: true)),
                    new SlimFormField("Variable value:", createTextArea("VariableValue", required: true, rows: 3)),
                    new SlimFormField("Options:", createCheckBox("GlobalVariableAssignment", "set in global scope")) { HelpText = (LiteralHtml)"When checked, the variable will be accessible to blocks outside of this block, as if it was set at the global (top-most) level." },
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false))
                ), "runtime-variables");
            }
            /// <summary>
            /// The await token is optional; an empty value is allowed.
            /// </summary>
            private static Output AwaitStatement(Input a)
            {
                return new Output("Edit Await Statement", new SimplePageControl(
                    new SlimFormField("Await token:", createTextInput("Token", placeholder: "not required")),
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false))
                ), "other-statements", "#await");
            }
            /// <summary>
            /// The select binds StatementType, so picking an option turns the statement into a
            /// break or a continue.
            /// </summary>
            private static Output BreakOrContinueStatement(Input input)
            {
                return new Output("Edit Break/Continue Statement", new SimplePageControl(
                    new SlimFormField("Loop control:", createSelect("StatementType", new Option("Break Out Of Loop", "BreakStatement"), new Option("Continue To Next Iteration", "ContinueStatement"))),
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false))
                ), "other-statements", "#break-continue");
            }
            /// <summary>
            /// Builds argument fields for a module call. The preferred source is the module as a
            /// raft item, compiled to find the named module's parameters. Next come parameters
            /// already on the statement, then a module declared in the edited script. If none of
            /// these exist, the form shows an error plus one plain input per existing argument.
            /// </summary>
            private static Output CallTemplateStatement(Input input)
            {
                var title = "Edit " + input.Statement.TemplateName + " Operation";
                var operationEditor = new SimplePageControl();
                // The module name is looked up as a Templates raft item.
                var templateId = RaftItemId.TryParse(RaftItemType.Templates, input.Statement.TemplateName);
                var loadResult = RaftItems.GetItem(templateId);
                if (!loadResult.Exists)
                {
                    // If no raft item exists, parameters the statement already carries are used
                    // first; palette entries for nested modules set them.
                    if (input.Statement.TemplateParameters?.Count() > 0)
                        AddTemplateArguments(input.Statement.TemplateParameters);
                    else if (VisualPlanEditor2Page.FindStatementsHandler.GetNestedTemplates(Privobex.Web.AhHttpContext.Current, input.ScriptId).Any(t => t.TemplateName.Equals(input.Statement.TemplateName, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Finds the nested module again by case-insensitive name; Single throws if
                        // more than one module matches.
                        var template = VisualPlanEditor2Page.FindStatementsHandler.GetNestedTemplates(Privobex.Web.AhHttpContext.Current, input.ScriptId).Single(t => t.TemplateName.Equals(input.Statement.TemplateName, StringComparison.OrdinalIgnoreCase));
                        AddTemplateArguments(template.TemplateParameters);
                    }
                    else
                    {
                        operationEditor.Controls.Add(
                            InfoBox.Error(
                                "An OtterScript module named ",
                                new B(input.Statement.TemplateName),
                                " could not be loaded."
                            )
                        );
                        // Existing arguments stay editable as plain inputs, so the call can still
                        // be changed when its module cannot be found.
                        foreach (var arg in input.Statement.Arguments)
                        {
                            var argument = createTextInput().BindDicValue("Arguments", arg.Key);
                            operationEditor.Controls.Add(new SlimFormField(arg.Key + ":", argument));
                        }
                    }
                }
                else
                {
                    // A scoped name keeps only the part after "::" to find the module in the
                    // compiled file. Example: "Shared::Deploy" becomes "Deploy".
                    var templateName = input.Statement.TemplateName.Contains("::") ? input.Statement.TemplateName.Replace("::", ":").Split(':')[1] : input.Statement.TemplateName;
                    var script = Privobex.ExecutionEngine.Parser.Compiler.CompileText(loadResult.Item.ReadAllText());

                    var template = OSVE.BuildOsveStatement(script.Script.Templates[templateName]);
                    AddTemplateArguments(template.TemplateParameters);
                }
                return new Output(title, operationEditor, "/reference/operations");

                // Inputs go in an Input Arguments section bound into Arguments, and outputs in an
                // Output Arguments section bound into OutArguments. A section is added only when
                // it has entries. An argument is required only when it has no default, and the
                // default is shown as its placeholder.
                void AddTemplateArguments(IEnumerable<OsveArgument> templateArguments)
                {
                    var inputs = templateArguments.Where(a => !a.IsOut);
                    if (inputs.Any())
                    {
                        var inputArgumentsSection = new TitledContainer("Input Arguments");
                        foreach (var input in inputs)
                        {
                            Element argument;
                            // Vector inputs get a text area; every other type gets a single-line
                            // input.
                            if (input.Type.Equals("vector", StringComparison.OrdinalIgnoreCase))
                                argument = createTextArea(required: string.IsNullOrWhiteSpace(input.Default), placeholder: input.Default);
                            else
                                argument = createTextInput(required: string.IsNullOrWhiteSpace(input.Default), placeholder: input.Default);
                            argument.BindDicValue("Arguments", input.Name);
                            inputArgumentsSection.Controls.Add(new SlimFormField(input.Name + ":", argument));
                        }
                        operationEditor.Controls.Add(inputArgumentsSection);
                    }

                    var outputs = templateArguments.Where(a => a.IsOut);
                    if (outputs.Any())
                    {
                        var outputArgumentsSection = new TitledContainer("Output Arguments");
                        foreach (var output in outputs)
                        {
                            // The pattern follows the declared type: scalar needs $, vector @, map
                            // %, and any other type accepts all three. Example: a vector output
                            // accepts @items but rejects $items.
                            string pattern = "^[$@%].+$";
                            switch (output.Type.ToLower())
                            {
                                case "scalar":
                                    pattern = "^[$].+$";
                                    break;
                                case "vector":
                                    pattern = "^[@].+$";
                                    break;
                                case "map":
                                    pattern = "^[%].+$"; 
                                    break;
                            }
                            var argument = createTextInput(required: string.IsNullOrWhiteSpace(output.Default), pattern: pattern, placeholder: output.Default);
                            argument.BindDicValue("OutArguments", output.Name);
                            outputArgumentsSection.Controls.Add(new SlimFormField(output.Name + ":", argument));
                        }
                        operationEditor.Controls.Add(outputArgumentsSection);
                    }
                }
            }
            /// <summary>
            /// The explanatory label appears only for Normal and the force checkbox only for
            /// Warning, both driven by the bound StatementType.
            /// </summary>
            private static Output ErrorOrWarnOrNormalStatement(Input input)
            {
                return new Output("Edit Set Status Statement", new SimplePageControl(
                    new SlimFormField("Set execution as:", [createSelect("StatementType", new Option("Failing", "ErrorStatement"), new Option("Warning", "WarnStatement"), new Option("Normal", "NormalStatement")),
                        new Label(new Element("em", "This status will be forced even if execution is already ", new B("Warning"), " or ", new B("Failing"))).BindVisible("StatementType() == 'NormalStatement'"),
                        new Div(createCheckBox("Force", "Force \"Warning\" even if execution is already \"Failing\"")).BindVisible("StatementType() == 'WarnStatement'")]),
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false))
                ), "other-statements", "#set-status");
            }
            /// <summary>
            /// The select switches the statement between a catchable throw and an immediate fail.
            /// </summary>
            private static Output FailOrThrowStatement(Input input)
            {
                return new Output("Edit Raise Error Statement", new SimplePageControl(
                    new SlimFormField("Error recovery: ", createSelect("StatementType", new Option("Allow recovery within On Error (Catch) block", "ThrowStatement"), new Option("Immediately fail and abort execution", "FailStatement"))),
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false))
                ), "other-statements", "#raise-error");
            }
            /// <summary>
            /// Bindings make the form depend on IterationType. Role needs a role name,
            /// autocompleted from the Roles list. Range needs a count and a variable name.
            /// Expression needs a source and an iteration action, plus a variable name only when
            /// that action assigns a variable. Role and range both bind IterationSimpleSource.
            /// </summary>
            private static Output ForEachBlock(Input a)
            {
                return new Output("Edit For/Each Statement", new SimplePageControl(
                    new SlimFormField("Short Description: ", createTextInput("ShortDescription", placeholder: "none")),
                    new SlimFormField("Iteration type:", createSelect("IterationType", new Option("Servers in Role", "role"), new Option("Range (1 to N)", "range"), new Option("Expression (@list)", "expression"))),
                    new SlimFormField("Role name:", createTextInput("IterationSimpleSource", builtInAutoCompleteListName: "Roles").BindRequired("IterationType() == 'role'")).BindVisible("IterationType() == 'role'"),
                    new SlimFormField("Count to: ", createTextInput("IterationSimpleSource").BindRequired("IterationType() == 'range'")).BindVisible("IterationType() == 'range'"),
                    new SlimFormField("Iterate over: ", createTextInput("Source").BindRequired("IterationType() == 'expression'")).BindVisible("IterationType() == 'expression'"),
                    new SlimFormField("Iteration action: ", createSelect("ContextType", new Option("Set Current Server", "server"), new Option("Set Working Directory", "directory"), new Option("Set Current Role", "role"), new Option("Assign Variable Value", "variable"))).BindVisible("IterationType() == 'expression'"),
                    new SlimFormField("Variable name: ", createTextInput("IterationVariableName").BindRequired("IterationType() == 'range' || (IterationType() == 'expression' && ContextType() == 'variable')")).BindVisible("IterationType() == 'range' || (IterationType() == 'expression' && ContextType() == 'variable')"),
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false))
                ), "loop");
            }
            private static Output GeneralBlock(Input input)
            {
                // Built before the form so an extra visibility binding can be put on its label;
                // the global option shows only while Exclusive is checked.
                var execOnServerCheckbox = createCheckBox("ExclusiveGlobal", "Global (across executions)");
                execOnServerCheckbox.LabelAttributes.Add("data-bind", "visible: Exclusive()");

                // Fields are split into General and Advanced categories. The server, role and
                // credentials inputs use the Servers, Roles and CredentialsList lists served by
                // the auto-complete handler.
                return new Output("Edit General Block", new SimplePageControl(
                    new SlimFormField("Short description:", createTextInput("ShortDescription", placeholder: "none")) { Category = "General" },
                    new SlimFormField("Run on server:", createTextInput("ServerContextValue", builtInAutoCompleteListName: "Servers", placeholder: "current server")) { Category = "General" },
                    new SlimFormField("Run if server has role:", createTextInput("ServerRoleContextValue", builtInAutoCompleteListName: "Roles", placeholder: "no role restriction")) { Category = "General" },
                    new SlimFormField("Execution Options:",
                        new Div([createCheckBox("Asynchronous", "Execute asynchronously (in parallel)"), createTextInput("AsyncToken", placeholder: "optional await token").BindVisible("Asynchronous()")]),
                        new Div([createCheckBox("TimeoutChecked", "Specify execution timeout"), createTextInput("Timeout", placeholder: "number of seconds").BindVisible("DisplayTimeout")]),
                        new Div([createCheckBox("RetryChecked", "Retry on error"), createTextInput("RetryCount", placeholder: "number of retries").BindVisible("DisplayRetry")]),
                        new Div(createCheckBox("Disabled", "Disable this block"))
                        ) { Category = "General" },
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false)) { Category = "General" },
                    new SlimFormField("Set working directory:", createTextInput("DirectoryContextValue", placeholder: "current working directory")) { Category = "Advanced" },
                    new SlimFormField("Execute with credentials:", createTextInput("Credentials", builtInAutoCompleteListName: "CredentialsList", placeholder: "default (agent identity)")) { Category = "Advanced" },
                    new SlimFormField("Execution Options:", 
                        new Div([createCheckBox("Exclusive", "Execute exclusively (locked)"), execOnServerCheckbox, createTextInput("ExclusiveToken", placeholder: "optional lock token").BindVisible("Exclusive()")]),
                        new Div(createCheckBox("Isolated", "Run in isolated process"))
                        ) { Category = "Advanced" }
                ), "general-blocks");
            }
            /// <summary>
            /// A client-side template, edit-predicate-template, renders each predicate and uses
            /// itself for the children of a group, so groups can nest to any depth. A predicate
            /// shows the group view for AndGroup, OrGroup or NandGroup and the comparison view for
            /// the four value tests. The second value is hidden for the true and false tests.
            /// </summary>
            private static Output IfElseBlock(Input input)
            {
                return new Output("Edit If/Then Statement", new SimplePageControl(
                    createKoTemplate("edit-predicate-template", 
                        new Li(
                            new Div(
                                new Img("/Resources/images/Icons/delete.svg") { Class = "delete" }.BindClick("OSVE.DeletePredicate"),
                                new Img("/Resources/images/Icons/move.svg") { Class = "drag-handle" }
                            ) { Class = "edit-buttons" },
                            new Div(
                                createSelect("PredicateType", new Option("All", "AndGroup"), new Option("Any one", "OrGroup"), new Option("None", "NandGroup")).SetStyle("width: auto; padding: 0px;"),
                                "of the following must be true:",
                                new Ul() { Class = "predicates-block" }.BindTemplate("edit-predicate-template", "Predicates").BindDroppable("predicates", "OSVE.DropPredicate")
                            ) { Class = "group" }.AddDataBind("if", "PredicateType() == 'AndGroup' || PredicateType() == 'NandGroup' || PredicateType() == 'OrGroup'"),
                            new Div(
                                createTextInput("Value1", required: false).SetStyle("width: 100px; padding: 0px;"),
                                createSelect("PredicateType", new Option("is", "ValuesEqual"), new Option("is not", "ValuesNotEqual"), new Option("is \"true\"", "ValueIsTrue"), new Option("is not \"true\"", "ValueIsFalse")).SetStyle("width: auto; padding: 0px;"),
                                createTextInput("Value2", required: false).SetStyle("width: 100px; padding: 0px;").BindVisible("PredicateType() != 'ValueIsTrue' && PredicateType() != 'ValueIsFalse'")
                            ) { Class = "single" }.AddDataBind("if", "PredicateType() == 'ValuesEqual' || PredicateType() == 'ValuesNotEqual' || PredicateType() == 'ValueIsTrue' || PredicateType() == 'ValueIsFalse'")
                        ) { Class = "predicate" }.BindDraggable("predicates")),
                    new SlimFormField("Short Description: ", createTextInput("ShortDescription")),
                    new SlimFormField("Conditions:", new Div("Execute only when:"), new Ul() { ID = "predicate-tree", Class = "predicates-block drag-base" }.BindTemplate("edit-predicate-template", "Predicates").BindDroppable("predicates", "OSVE.DropPredicate"),
                            new Div(createButton("add grouping", "OSVE.AddPredicateGroup", ButtonColor.Blue, solid: true),
                                    createButton("add condition", "OSVE.AddPredicate", ButtonColor.Green, solid: true)
                                ) { Class = "action-button-container small" }
                        ),
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false))
                ), "if-else");
            }
            /// <summary>
            /// Info boxes explain the status effect of logging at Warning or Error and appear only
            /// for those levels.
            /// </summary>
            private static Output LogStatement(Input input)
            {

                return new Output("Edit Log Statement", new SimplePageControl(
                    new SlimFormField("Log at level: ", [
                        createSelect("LogLevel", new Option("Error", "Error"), new Option("Warning", "Warning"), new Option("Information", "Information"), new Option("Debug", "Debug")),
                        new Div("If you log at the Warning level, then the execution status will be set to Warning (unless it's already Failing). Other blocks and statements will execute as per normal.").SetClass("info-box warning").BindVisible("LogLevel() == 'Warning'"),
                        new Div("If you log at the Error level, then the execution status will be set to Fail. Other blocks and statements will execute as per normal.").SetClass("info-box error").BindVisible("LogLevel() == 'Error'")
                    ]),
                    new SlimFormField("Text to log:", createTextInput("LogText", required: true)),
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false))
                ), "other-statements", "#log");
            }
            /// <summary>
            /// Both tables loop over all TemplateParameters. Rows render only for inputs (ifnot
            /// IsOut) or only for outputs (if IsOut), so one list backs both tables. An input row
            /// shows its default field only while DisplayValue is true; otherwise it is labelled as
            /// required.
            /// </summary>
            private static Output NamedTemplate(Input input)
            {
                var inputArgsTable = new AhTable(new AhTableHeaderRow("Argument", "Type", "Default Value", null), [new AhTableRow(createTextInput("Name"), createSelect("Type", new Option("String", "Scalar"), new Option("List", "Vector"), new Option("Map", "Map")), new AhTableCell(createCheckBox("HasDefaultValue"), new Span("None (argument is required)").AddDataBind("ifnot", "DisplayValue()"), createTextInput("Default").BindVisible("DisplayValue()")), new Img("/resources/PrivobexLib/styles/icons/delete.svg") { Class = "delete" }.AddDataBind("click", "OSVE.DeleteArgument")).AddDataBind("ifnot", "IsOut")])
                { Classes = { "template-arguments" } };
                inputArgsTable.Body.AddDataBind("foreach", "TemplateParameters");
                var outputArgsTable = new AhTable(new AhTableHeaderRow("Argument", "Type", null), [new AhTableRow(createTextInput("Name"), createSelect("Type", new Option("String", "Scalar"), new Option("List", "Vector"), new Option("Map", "Map")), new Img("/resources/PrivobexLib/styles/icons/delete.svg") { Class = "delete" }.AddDataBind("click", "OSVE.DeleteArgument")).AddDataBind("if", "IsOut")])
                { Classes = { "template-output-arguments" } };
                outputArgsTable.Body.AddDataBind("foreach", "TemplateParameters");
                return new Output("Edit OtterScript Module", new SimplePageControl(
                    new SlimFormField("Module name:", createTextInput("TemplateName", required: true)),
                    inputArgsTable,
                    new Div(createButton("Add Argument", "OSVE.AddArgumentNested", Privobex.Web.Controls.ButtonLinks.ButtonColor.Navy, true)) { Class = "action-button-container" },
                    outputArgsTable,
                    new Div(createButton("Add Output Argument", "OSVE.AddOutArgumentNested", Privobex.Web.Controls.ButtonLinks.ButtonColor.Navy, true)) { Class = "action-button-container" }
                ));
            }
            /// <summary>
            /// Return takes no settings; only comments can be edited.
            /// </summary>
            private static Output ReturnStatement(Input input)
            {
                return new Output("Edit Return Statement", new SimplePageControl(
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false))
                ), "other-statements", "#return");
            }
            /// <summary>
            /// The form edits only comments; the try and catch bodies are edited in the block tree,
            /// not here.
            /// </summary>
            private static Output TryCatchBlock(Input input)
            {
                return new Output("Edit Try/Catch", new SimplePageControl(
                    new SlimFormField("Comments:", createTextArea("AdditionalComments", required: false))
                ), "try-catch");
            }

            /// <summary>
            /// bindValue binds to a statement property and bindArgumentValue to an operation
            /// argument; both may be set. A built-in list name wins over a static list. It is
            /// emitted as a quoted name, e.g. osve_list: 'Roles', while a static list is emitted as
            /// a JSON array such as ["true","false"].
            /// </summary>
            private static AhTextInput createTextInput(string bindValue = null, bool required = false, string pattern = null, string placeholder = null, string builtInAutoCompleteListName = null, string bindArgumentValue = null, IEnumerable<string> staticAutoCompleteList = null)
            {
                var ti = new AhTextInput()
                {
                    Required = required,
                    Pattern = pattern,
                    Placeholder = placeholder,
                };
                if (!string.IsNullOrEmpty(bindValue))
                {
                    ti.BindValue(bindValue);
                }
                if (!string.IsNullOrEmpty(bindArgumentValue))
                {
                    ti.BindArgumentValue(bindArgumentValue);
                }
                if (builtInAutoCompleteListName != null)
                {
                    ti.AddDataBind("osve_list", "'" + builtInAutoCompleteListName + "'");
                }
                else if (staticAutoCompleteList != null)
                {
                    ti.AddDataBind("osve_list", Newtonsoft.Json.JsonConvert.SerializeObject(staticAutoCompleteList));
                }
                return ti;
            }
            /// <summary>
            /// Binds the checked state to the named statement property when one is given.
            /// </summary>
            private static AhCheckboxInput createCheckBox(string bindValue = null, string labelText = null)
            {
                var ti = new AhCheckboxInput(labelText);
                if (!string.IsNullOrEmpty(bindValue))
                {
                    ti.AddDataBind("checked", bindValue);
                }

                return ti;
            }
            /// <summary>
            /// Unlike createTextInput, required defaults to true and rows to 3, so callers pass
            /// required: false for optional text.
            /// </summary>
            private static AhTextArea createTextArea(string bindValue = null, bool required = true, string pattern = null, int? rows = 3, string placeholder = null, string bindArgumentValue = null)
            {
                var textArea = new AhTextArea()
                {
                    Required = required,
                    Pattern = pattern,
                    Rows = rows,
                    Placeholder = placeholder
                };
                if (!string.IsNullOrEmpty(bindValue))
                {
                    textArea.BindValue(bindValue);
                }
                if (!string.IsNullOrEmpty(bindArgumentValue))
                {
                    textArea.BindArgumentValue(bindArgumentValue);
                }

                return textArea;
            }
            /// <summary>
            /// Options appear in the order given; the selected option's value is bound to the named
            /// property.
            /// </summary>
            private static Select createSelect(string bindValue = null, params Option[] options)
            {
                var select = new Select(options);
                if (!string.IsNullOrEmpty(bindValue))
                {
                    select.BindValue(bindValue);
                }
                return select;
            }
            /// <summary>
            /// The color's enum name, lowercased, becomes a CSS class; e.g. ButtonColor.Navy adds
            /// navy, and Unspecified adds none.
            /// </summary>
            private static Element createButton(string text, string bindClick = null, ButtonColor buttonColor = ButtonColor.Unspecified, bool solid = false, bool hollow = false)
            {
                var button = new Element("button", text) { Class = "button" };
                if(!string.IsNullOrWhiteSpace(bindClick))
                {
                    button.BindClick(bindClick);
                }
                if (buttonColor != ButtonColor.Unspecified)
                {
                    button.AddClass(buttonColor.ToString().ToLower());
                }
                if (solid)
                {
                    button.AddClass("solid");
                }
                if (hollow)
                {
                    button.AddClass("hollow");
                }

                return button;
            }
            /// <summary>
            /// A script element of type text/html is neither run nor rendered by the browser, so
            /// the client can use its content as a template by id.
            /// </summary>
            private static Element createKoTemplate(string id, params object[] content)
            {
                var element = new Element("script", content) { ID = id };
                element.Attributes.Add("type", "text/html");

                return element;
            }

            /// <summary>
            /// Reads one operation property's editor metadata from its attributes on every access;
            /// nothing is cached, so each read repeats the reflection.
            /// </summary>
            private readonly struct OperationParameterInfo
            {
                private readonly PropertyInfo property;

                private OperationParameterInfo(PropertyInfo p)
                {
                    this.property = p;
                }

                public string PropertyName => this.property.Name;
                /// <summary>
                /// Nullable types are unwrapped, so int? is treated as int for validation and
                /// autocomplete lists.
                /// </summary>
                public Type PropertyType => Nullable.GetUnderlyingType(this.property.PropertyType) ?? this.property.PropertyType;
                public string DisplayName => this.property.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? this.property?.Name;
                public string ScriptAlias => ScriptAliasAttribute.GetPreferredScriptAlias(this.property)?.Alias;
                public bool IsRequired => this.property.GetCustomAttribute<RequiredAttribute>() != null;
                public Privobex.Web.FieldEditMode FieldEditMode => this.property.GetCustomAttribute<Privobex.Web.FieldEditModeAttribute>()?.EditMode ?? Privobex.Web.FieldEditMode.None;
                /// <summary>
                /// A missing DisplayIndex counts as 0.
                /// </summary>
                public int DisplayIndex => this.property.GetCustomAttribute<Privobex.Web.DisplayIndexAttribute>()?.DisplayIndex ?? 0;
                /// <summary>
                /// Only int, long and bool properties get a pattern. It accepts a variable
                /// reference, an @(...) list literal, or the literal value: digits for numbers,
                /// true or false for bool. A variable reference is $, @ or % followed by a letter
                /// and up to 49 letters, digits or underscores, or by a braced name that may also
                /// hold hyphens and spaces. Example for an int: 42, $Count and ${My Var} pass,
                /// while -1 and 4.5 fail.
                /// </summary>
                public string ValidationRegEx
                {
                    get
                    {
                        string numOnly = null;
                        if (this.PropertyType == typeof(int) || this.PropertyType == typeof(long))
                            numOnly = "[0-9]+";
                        else if (this.PropertyType == typeof(bool))
                            numOnly = "true|false";
                        else
                            numOnly = null;

                        return numOnly != null ? $"^(([$@%](([A-Za-z][A-Za-z0-9_]{{0,49}})|(\\{{[A-Za-z][A-Za-z0-9-_ ]{{0,49}}\\}})))|(@\\(.+\\))|({numOnly}))$" : null;
                    }
                }
                /// <summary>
                /// A bool gives true and false, and an enum gives its names. Any other type gives
                /// the attribute's static values when there are some, else null, meaning no static
                /// list.
                /// </summary>
                public IEnumerable<string> StaticAutoCompleteList
                {
                    get
                    {
                        if (this.PropertyType == typeof(bool))
                        {
                            return ["true", "false"];
                        }
                        else if (this.PropertyType.IsEnum)
                        {
                            return this.PropertyType.GetEnumNames();
                        }
                        else
                        {
                            var suggest = this.property.GetCustomAttribute<Privobex.Web.SuggestableValueAttribute>();
                            if ((suggest?.StaticValues?.Length ?? 0) > 0)
                            {
                                return suggest.StaticValues;
                            }
                        }

                        return null;
                    }
                }
                /// <summary>
                /// True only when the attribute names a provider type; this decides whether the
                /// input asks the auto-complete handler for values.
                /// </summary>
                public bool HasSuggestionProvider => this.property.GetCustomAttribute<Privobex.Web.SuggestableValueAttribute>()?.SuggestionProvider != null;
                /// <summary>
                /// A property without a Category attribute is placed under General.
                /// </summary>
                public string Category => this.property.GetCustomAttribute<System.ComponentModel.CategoryAttribute>()?.Category ?? "General";
                /// <summary>
                /// Compared with the DefaultProperty attribute on the declaring type, which for
                /// templated operations is the arguments type.
                /// </summary>
                public bool IsDefaultProperty => this.property.Name == this.property.DeclaringType.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
                public bool IsOutput => this.property.GetCustomAttribute<OutputAttribute>() != null;
                public string HelpText => this.property.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description;
                /// <summary>
                /// Priority: the PlaceholderText attribute, then the DefaultValue's text, then
                /// "false" for bool, otherwise null.
                /// </summary>
                public string PlaceholderText
                {
                    get
                    {
                        string placeholder = this.property.GetCustomAttribute<PlaceholderTextAttribute>()?.Text;
                        if (placeholder != null)
                        {
                            return placeholder;
                        }
                        placeholder = this.property.GetCustomAttribute<DefaultValueAttribute>()?.Value?.ToString();
                        if (placeholder != null)
                        {
                            return placeholder;
                        }
                        if (this.PropertyType == typeof(bool))
                        {
                            return "false";
                        }
                        return null;
                    }
                }
                public static OperationParameterInfo Get(PropertyInfo prop)
                {
                    return new OperationParameterInfo(prop);
                }
            }        
            /// <summary>
            /// ScriptId is used to find modules declared in the edited script when a call's module
            /// is not a raft item.
            /// </summary>
            public sealed class Input
            {
                public string ScriptId { get; set; }
                public OsveStatement Statement { get; set; }
            }
            /// <summary>
            /// The control is rendered to an HTML string at construction, so ViewHtml does not
            /// track later changes to the control.
            /// </summary>
            public sealed class Output
            {
                public Output(string title, ISimpleControl control, string helpUrlPath = "", string helpUrlHash = "")
                {
                    this.DialogTitle = title;
                    this.ViewHtml = control.ToString();
                    this.HelpUrlPath = helpUrlPath;
                    this.HelpUrlHash = helpUrlHash;
                }

                public string ViewHtml { get; set; }
                public string DialogTitle { get; set; }
                public string HelpUrlPath { get; set; }
                public string HelpUrlHash { get; set; }
            }
        }
    }
}
