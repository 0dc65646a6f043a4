/*
 * Edits an action statement that calls a script, converting between the statement and a model that
 * a Knockout-bound form displays. The statement must carry exactly one positional argument, the
 * script name. getScriptInfo creates an instance of InfoProviderType and asks it for that script's
 * metadata. CreateModel fills each script parameter with its current value, CreateView lays out
 * the form bound to that model, and CreateActionStatement turns the edited model back into a
 * statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors.Operations;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    internal sealed class CallScriptOperationEditor : OperationEditor
    {
        public CallScriptOperationEditor(Type operationType) : base(operationType, NullOperationContext.Instance)
        {
        }
        public CallScriptOperationEditor(Type operationType, Type infoProviderType) : this(operationType)
        {
            this.InfoProviderType = infoProviderType;
        }

        public override Type ModelType => typeof(CallScriptOperationModel);

        public Type InfoProviderType { get; }

        /// <summary>
        /// Returns a plain message instead of a form when the script name is absent or its metadata
        /// cannot be loaded.
        /// </summary>
        public override ISimpleControl CreateView(ActionStatement action)
        {
            if (action.PositionalArguments?.Count != 1)
                return new LiteralHtml("Cannot edit this statement; the target script name is not present.");
            var scriptInfo = this.getScriptInfo(action.PositionalArguments[0]);
            if (scriptInfo == null)
                return new LiteralHtml("Cannot edit this statement; script metatdata could not be parsed.");

            // These empty elements only carry data-bind attributes; their HTML is rendered into
            // each argument's label and help text so Knockout fills in the argument's Name and
            // Description.
            var argumentInfoDiv = (KoElement)new KoElement().AddAttributes(new { data_bind = "text: Name" });
            var argumentHelpTextDiv = (KoElement)new KoElement().AddAttributes(new { data_bind = "text: Description" });

            var argumentContainer = new SlimFormField(new LiteralHtml(argumentInfoDiv.ToString()))
            {
                HelpText = new LiteralHtml(argumentHelpTextDiv.ToString())
            };

            argumentContainer.Controls.Add(
                new Element("input").AddAttributes(new { type = "text", data_bind = "planargvalue: Value" })
            );

            // The argument field is repeated by the foreach binding for each entry in Arguments,
            // and the last field shows only when that list is empty. The selected mode's value
            // (PSCall, PSVerify or PSEnsure) is bound to ActionName.
            return new SimplePageControl(
                new SlimFormField("Script name:", scriptInfo.Name ?? scriptInfo.Name),
                new SlimFormField("Script execution mode:", new Select(
                    new Option("Normal (PSCall)", "PSCall"),
                    new Option("Verify desired configuration (PSVerify)", "PSVerify"),
                    new Option("Collect & remediate configuration (PSEnsure)", "PSEnsure")
                ).AddAttributes(new { data_bind = "value: ActionName" })),
                new Div(
                    new KoElement(argumentContainer)
                        .AddAttributes(new {data_bind = "foreach: Arguments"})
                )
                {
                    Class = "argument-container"
                },
                new SlimFormField("Parameters:", "This script does not have any input or output parameters.").AddAttributes(new { data_bind = "visible: Arguments().length == 0" })
            );
        }

        private CallScriptInfo getScriptInfo(string scriptName)
        {
            // A new provider is created on each call, so InfoProviderType needs a public
            // parameterless constructor and must implement ICallScriptInfoProvider.
            var infoProvider = (ICallScriptInfoProvider)Activator.CreateInstance(this.InfoProviderType);
            return infoProvider.TryLoad(scriptName);
        }
        protected override object CreateModel(ActionStatement action)
        {
            if (action.PositionalArguments?.Count != 1)
                return null;
            var scriptInfo = this.getScriptInfo(action.PositionalArguments[0]);
            if (scriptInfo == null)
                return null;

            var arguments = new List<CallScriptArgument>();
            foreach (var a in scriptInfo.Parameters)
            {
                // Output parameters show the variable name stored in OutArguments as text, while
                // inputs take the raw argument value. The parameter objects from the provider are
                // updated in place and reused in the model.
                a.Value = a.IsOutput ? action.OutArguments.GetValueOrDefault(a.Name)?.ToString() : action.Arguments.GetValueOrDefault(a.Name);
                arguments.Add(a);
            }

            return new CallScriptOperationModel
            {
                ActionName = action.ActionName.FullName,
                ScriptName = scriptInfo.Name,
                Arguments = arguments
            };
        }
        /// <summary>
        /// Inputs with a non-empty value become named arguments, and the script name becomes the
        /// sole positional argument. Outputs are kept only when their value parses as a runtime
        /// variable name; others are dropped. Duplicate argument names would make ToDictionary
        /// throw.
        /// </summary>
        public override ActionStatement CreateActionStatement(QualifiedName actionName, object _model)
        {
            var model = (CallScriptOperationModel)_model;
            return new ActionStatement(
                QualifiedName.Parse(model.ActionName),
                model.Arguments.Where(a => !string.IsNullOrEmpty(a.Value) && !a.IsOutput).ToDictionary(a => a.Name, a => a.Value),
                new[] { model.ScriptName },
                model.Arguments.Where(a => !string.IsNullOrEmpty(a.Value) && RuntimeVariableName.TryParse(a.Value) != null && a.IsOutput).ToDictionary(a => a.Name, a => RuntimeVariableName.Parse(a.Value ))
            );
        }

        /// <summary>
        /// This is the shape exchanged with the form; ActionName holds the full action name as
        /// text, which CreateActionStatement parses again.
        /// </summary>
        public class CallScriptOperationModel
        {
            public string ActionName { get; set; }
            public string ScriptName { get; set; }
            public IEnumerable<CallScriptArgument> Arguments { get; set; }
        }
    }
}
