/*
 * Copies a NamedTemplate's parameters into an ITsTemplate's input and output argument lists, and
 * rebuilds engine template arguments from those lists. SetTemplateProperties replaces both lists
 * with new List instances and then casts them back to List to append to them. GetTemplateArguments
 * turns each editor name and type string into a runtime variable name by adding a sigil chosen
 * from the type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex;
using Privobex.ExecutionEngine;

namespace Privobex.Otter.PlanEditor
{
    public static class TsTemplateExtensions
    {
        /// <summary>
        /// Both lists are reset even when template is null; without a template, initialValues
        /// become untyped input arguments, and with one they only supply Value for parameters found
        /// by key.
        /// </summary>
        public static void SetTemplateProperties(this ITsTemplate tstemplate, NamedTemplate template, IReadOnlyDictionary<string, string> initialValues = null)
        {
            tstemplate.TemplateArguments = new List<TsArgument>();
            tstemplate.TemplateOutputArguments = new List<TsArgument>();
            
            if (template != null)
            {
                tstemplate.TemplateName = template.Name;
                foreach (var kvp in template.Parameters)
                {
                    var arg = new TsArgument
                    {
                        Name = kvp.Key,
                        Type = kvp.Value.Name.Type.ToString().ToLower(),
                        Default = kvp.Value.DefaultValue,
                        IsOut = kvp.Value.IsOut,
                        Value = initialValues?.GetValueOrDefault(kvp.Key)
                    };

                    if (arg.IsOut)
                    {
                        ((List<TsArgument>)tstemplate.TemplateOutputArguments).Add(arg);
                    }
                    else
                    {
                        ((List<TsArgument>)tstemplate.TemplateArguments).Add(arg);
                    }
                }
            }
            else if (initialValues != null)
            {
                ((List<TsArgument>)tstemplate.TemplateArguments).AddRange(initialValues.Select(kvp => new TsArgument { Name = kvp.Key, Value = kvp.Value }));
            }
        }

        /// <summary>
        /// Inputs with an empty Default get a null default, entries whose name parses to null are
        /// dropped, and when names repeat case-insensitively the first wins, so an input hides an
        /// output of the same name.
        /// </summary>
        public static IEnumerable<TemplateArgumentInfo> GetTemplateArguments(this ITsTemplate tstemplate)
        {
            return tstemplate.TemplateArguments
                .Select(t => new { t, name = ParseRuntimeVariable(t.Name, t.Type) })
                .Select(a => new { a, value = AH.NullIf(a.t.Default, string.Empty) })
                .Where(a => a.a.name != null)
                .Select(a => new TemplateArgumentInfo(a.a.name, a.value))
                .Concat(tstemplate.TemplateOutputArguments.Select(t => new { t, name = ParseRuntimeVariable(t.Name, t.Type) }).Where(a => a.name != null).Select(a => new TemplateArgumentInfo(a.name, true)))
                .GroupBy(a => a.Name.Name.ToString().ToLowerInvariant())
                .Select(g => g.First());
        }

        private static RuntimeVariableName ParseRuntimeVariable(string editorName, string selectedType)
        {
            if (string.IsNullOrWhiteSpace(editorName))
                return null;

            string sigil;

            // For example, type "vector" and name "items" give "@items", "map" gives "%items", and
            // any other type, including null, gives "$items".
            if (string.Equals(selectedType, RuntimeValueType.Vector.ToString(), StringComparison.OrdinalIgnoreCase))
                sigil = "@";
            else if (string.Equals(selectedType, RuntimeValueType.Map.ToString(), StringComparison.OrdinalIgnoreCase))
                sigil = "%";
            else
                sigil = "$";

            return RuntimeVariableName.TryParse(sigil + editorName);
        }
    }
}
