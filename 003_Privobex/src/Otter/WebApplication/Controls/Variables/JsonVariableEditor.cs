/*
 * Edits every variable of one scope as a single JSON document and works out what changed.
 * Initialize loads the scope's variables, serializes them as indented JSON keyed by name, and puts
 * the text in a code editor. GetVariableDifferences reloads the stored variables, parses the
 * edited text, and sorts names into added, updated and deleted. Initialize must run before
 * GetVariableDifferences, because the editor field is created only there. The scope properties
 * must be set before either call.
 */
using Privobex.Extensions.Credentials;
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.Domains;
using Privobex.Otter.Infrastructure;
using Privobex.Otter.Web.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Controls.Variables
{
    internal sealed class JsonVariableEditor : Privobex.Web.Controls.SimpleHtml.Div
    {
        private const string DocLink = "<a target=\"_blank\" href=\"http://vendor.example/support/documentation/otter/reference/api/variables?utm_source=otter&utm_medium=product&utm_content=variables&utm_campaign=otter14\">Variables Management API documentation</a>.";
        private SimpleCodeEditor txtJson;

        public JsonVariableEditor()
        {
        }

        /// <summary>
        /// The same four scope values go to both variable queries, so they must not change between
        /// Initialize and GetVariableDifferences.
        /// </summary>
        public int? ServerId { get; set; }
        public int? ServerRoleId { get; set; }
        public int? EnvironmentId { get; set; }
        public int? JobId { get; set; }

        public VariableDifferences GetVariableDifferences()
        {
            var diff = new VariableDifferences();
            var db = new Context(false);

            var oldVariables = db.Variables_GetVariablesForScope(this.ServerId, this.EnvironmentId, this.ServerRoleId, this.JobId);
            // The text becomes a case-insensitive dictionary, so stored names match edited keys
            // regardless of case.
            var newVariables = JsonConvert.DeserializeObject<VariableDictionary>(this.txtJson.Text);
            

            foreach (var variable in newVariables)
            {
                var runtimeVariableName = RuntimeVariableName.Parse((variable.Value.TypeCode == VariableValueType.Map ? "%" : variable.Value.TypeCode == VariableValueType.Vector ? "@" : "$") + variable.Key);
            }

            foreach (var oldVariable in oldVariables)
            {
                var newVariable = newVariables.GetValueOrDefault(oldVariable.Variable_Name);
                if (newVariable.Value == null)
                {
                    diff.Deleted.Add(oldVariable);
                }
                else if ((newVariable.Value != PrivobexLib.UTF8Encoding.GetString(oldVariable.Variable_Value))
                    || ((YNIndicator)newVariable.Sensitive != oldVariable.Sensitive_Indicator))
                {
                    diff.Updated[oldVariable] = newVariable;
                }

                // Each matched name is removed, so the dictionary ends up holding only new names.
                // For example, stored {a} and JSON {A, c}: "a" matches "A" and is removed, leaving
                // "c" to be added.
                newVariables.Remove(oldVariable.Variable_Name);
            }

            foreach (var newVariable in newVariables)
            {
                diff.Added[newVariable.Key] = newVariable.Value;
            }

            return diff;
        }

        protected override void Initialize()
        {
            base.Initialize();

            // ToDictionary uses the default ordinal comparer and throws if the scope returns two
            // variables with the same name.
            var varsDict = new Context(false)
                .Variables_GetVariablesForScope(this.ServerId, this.EnvironmentId, this.ServerRoleId, this.JobId)
                .Select(v => new 
                {
                    Name = v.Variable_Name, 
                    JsonModel = new VariableValueJsonModel(v)
                })
                .ToDictionary(v => v.Name, v => v.JsonModel);

            this.txtJson = new SimpleCodeEditor
            {
                Text = JsonConvert.SerializeObject(varsDict, Formatting.Indented),
                Mode = "json",
                Width = System.Web.UI.WebControls.Unit.Percentage(100),
                Height = 450
            };

            this.Controls.Add(new Div(this.txtJson));
        }

        public static LiteralHtml HelpText = new LiteralHtml("For information on the JSON format, visit the <a target=\"_blank\" href=\"http://vendor.example/support/documentation/otter/reference/api/variables?utm_source=otter&utm_medium=product&utm_content=variables&utm_campaign=otter14\">Variables Management API documentation</a>.");
    }

    /// <summary>
    /// Keys compare ordinal and ignoring case, so "Foo" and "foo" are one entry.
    /// </summary>
    internal sealed class VariableDictionary
        : Dictionary<string, VariableValueJsonModel>
    {
        public VariableDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    /// <summary>
    /// Holds the result of a diff: new variables by name, changed rows mapped to their edited
    /// values, and rows removed from the JSON.
    /// </summary>
    internal sealed class VariableDifferences
    {
        public VariableDifferences()
        {
            this.Added = new VariableDictionary();
            // Updated is keyed by the loaded row objects themselves, using their default equality.
            this.Updated = new Dictionary<Data.Tables.Variables, VariableValueJsonModel>();
            this.Deleted = new List<Data.Tables.Variables>();
        }

        public IDictionary<string, VariableValueJsonModel> Added { get; }
        public IDictionary<Data.Tables.Variables, VariableValueJsonModel> Updated { get; }
        public IList<Data.Tables.Variables> Deleted { get; }
    }
}
