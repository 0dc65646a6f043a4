using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Privobex.Extensibility;
using Privobex.Extensibility.IssueSources;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Otter.Extensions;
using Privobex.Otter.Extensions.Operations;
using Privobex.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Privobex.Otter.Jobs
{
    /// <summary>
    /// Defines a template for a job variable.
    /// </summary>
    [JsonConverter(typeof(TemplateVariableConverter))]
    public sealed class TemplateVariable : IVariableTemplate
    {
        /// <summary>
        /// Backing list is never replaced; the ListValues setter copies items into it.
        /// </summary>
        private readonly List<string> listValues = new List<string>();

        /// <summary>
        /// Gets or sets the name of the variable.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the variable description.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the initial value for the variable.
        /// </summary>
        public string InitialValue { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether a value is required.
        /// </summary>
        public bool Required { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the variable value is sensitive.
        /// </summary>
        public bool Sensitive { get; set; }
        /// <summary>
        /// Gets or sets the name of a custom renderer to display the variables' value
        /// </summary>
        public string CustomRenderer { get; set; }
        /// <summary>
        /// Gets or sets the value of the variable when checked.
        /// </summary>
        public string ValueWhenChecked { get; set; }
        /// <summary>
        /// Gets or sets the variable type.
        /// </summary>
        [JsonConverter(typeof(VariableTemplateTypeConverter))]
        public VariableTemplateType Type { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this value is input or environment.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public TemplateVariableUsage Usage { get; set; }
        /// <summary>
        /// Gets the list of possible values.
        /// </summary>
        public IList<string> ListValues
        {
            get => this.listValues;
            set
            {
                this.listValues.Clear();
                // Null, an empty list, and a list holding just one empty string all count as no
                // values, which keeps placeholder lists from being stored.
                if (value == null || value.Count == 0 || value.Count == 1 && string.IsNullOrEmpty(value[0]))
                    return;

                this.listValues.AddRange(value);
            }
        }
        /// <summary>
        /// Gets or sets a value indicating whether multiple values from the list may be selected.
        /// </summary>
        public bool ListMultiple { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether arbitrary values may be specified.
        /// </summary>
        public bool ListRestrict { get; set; } = true;

        /// <summary>
        /// Exposes the same backing list read-only to IVariableTemplate consumers.
        /// </summary>
        IReadOnlyList<string> IVariableTemplate.ListValues => this.listValues;

        /// <summary>
        /// Creates a template variable from a script parameter.
        /// </summary>
        /// <param name="param">Parameter info.</param>
        /// <returns>Template variable for the script parameter.</returns>
        public static TemplateVariable FromScriptParameterInfo(ScriptParameterInfo param)
        {
            var variable = new TemplateVariable
            {
                Name = param.Name,
                Description = param.Description,
                InitialValue = param.DefaultValue,
                Sensitive = param.Sensitive,
                Required = !param.Optional,
                Usage = param.Usage switch
                {
                    default(ScriptParameterUsage) or ScriptParameterUsage.Input => TemplateVariableUsage.Input,
                    ScriptParameterUsage.Environment => TemplateVariableUsage.Environment,
                    ScriptParameterUsage.Argument => TemplateVariableUsage.Arguments,
                    _ => TemplateVariableUsage.None
                }
            };

            if (param.Type == ScriptParameterType.Boolean)
            {
                variable.Type = VariableTemplateType.Checkbox;
            }
            else if (param.Type == ScriptParameterType.Switch)
            {
                // A switch is a checkbox whose checked value is the parameter's own name.
                variable.Type = VariableTemplateType.Checkbox;
                variable.ValueWhenChecked = param.Name;
            }
            else if (param.Type == ScriptParameterType.List)
            {
                variable.Type = VariableTemplateType.List;
                variable.ListValues = param.SuggestableValues?.ToList();
                // A list parameter with suggested values is restricted and multi-select; without
                // them, restriction keeps its default of true.
                if(param.SuggestableValues?.Count > 0)
                {
                    variable.ListRestrict = true;
                    variable.ListMultiple = true;
                }
            }
            else if (param.SuggestableValues?.Count > 0)
            {
                variable.Type = VariableTemplateType.List;
                variable.ListRestrict = true;
                variable.ListValues = param.SuggestableValues?.ToList();
            }
            else
            {
                variable.Type = VariableTemplateType.Text;
            }

            return variable;
        }

        private void setTypeAndSource(string variableType, string listSourceXml)
        {
            // A "DynamicList" type takes its definition from the ListSourceXml XML rather than
            // from the type string.
            if (listSourceXml != null && string.Equals(variableType, "DynamicList", StringComparison.OrdinalIgnoreCase))
            {
                this.Type = Persistence.DeserializeFromPersistedObjectXml<VariableTemplateType>(listSourceXml, true);
                return;
            }

            // A missing type defaults to Text, and known names match case-insensitively.
            if (string.IsNullOrEmpty(variableType) || string.Equals(variableType, "Text", StringComparison.OrdinalIgnoreCase))
            {
                this.Type = VariableTemplateType.Text;
                return;
            }
            else if (string.Equals(variableType, "List", StringComparison.OrdinalIgnoreCase))
            {
                this.Type = VariableTemplateType.List;
                return;
            }
            else if (string.Equals(variableType, "Checkbox", StringComparison.OrdinalIgnoreCase))
            {
                this.Type = VariableTemplateType.Checkbox;
                return;
            }
            else if (string.Equals(variableType, "Constant", StringComparison.OrdinalIgnoreCase))
            {
                this.Type = VariableTemplateType.Constant;
                return;
            }

            // Any other type string is taken to be persisted XML for a custom type.
            this.Type = Persistence.DeserializeFromPersistedObjectXml<VariableTemplateType>(variableType, true);
        }

        /// <summary>
        /// Lets Newtonsoft.Json skip ListValues when the list is empty.
        /// </summary>
        private bool ShouldSerializeListValues => this.listValues.Count > 0;

        private sealed class VariableTemplateTypeConverter : JsonConverter<VariableTemplateType>
        {
            /// <summary>
            /// Reading is done by TemplateVariableConverter, which parses Type itself, so this
            /// converter only writes.
            /// </summary>
            public override bool CanRead => false;
            public override VariableTemplateType ReadJson(JsonReader reader, Type objectType, VariableTemplateType existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
            public override void WriteJson(JsonWriter writer, VariableTemplateType value, JsonSerializer serializer)
            {
                // Built-in types are written as plain names so setTypeAndSource can read them
                // back; other types are written as persisted XML.
                if (value == null || value == VariableTemplateType.Text)
                    writer.WriteValue("Text");
                else if (value == VariableTemplateType.List)
                    writer.WriteValue("List");
                else if (value == VariableTemplateType.Checkbox)
                    writer.WriteValue("Checkbox");
                else if (value == VariableTemplateType.Constant)
                    writer.WriteValue("Constant");
                else
                    writer.WriteValue(Persistence.SerializeToPersistedObjectXml(value));
            }
        }
        private sealed class TemplateVariableConverter : JsonConverter<TemplateVariable>
        {
            public override TemplateVariable ReadJson(JsonReader reader, Type objectType, TemplateVariable existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var template = new TemplateVariable();

                var jobject = JObject.Load(reader);
                var type = (string)jobject.Property("Type");

                // Type must be resolved by hand because VariableTemplateTypeConverter cannot read.
                template.setTypeAndSource(type, (string)jobject.Property("ListSourceXml"));

                // Type is removed before Populate so the serializer does not try to read it again.
                jobject.Remove("Type");
                serializer.Populate(jobject.CreateReader(), template);

                return template;
            }
            /// <summary>
            /// Writing falls back to default serialization, which uses
            /// VariableTemplateTypeConverter for Type.
            /// </summary>
            public override bool CanWrite => false;
            public override void WriteJson(JsonWriter writer, TemplateVariable value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
