/*
 * Converts template arguments and runtime variable names between the engine types and a
 * string-based editor form. The value type is stored as its enum name and parsed back when
 * converting to engine types.
 */
using Privobex.ExecutionEngine;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    public sealed class OsveArgument
    {
        public string? Name { get; set; }
        public string? Type { get; set; }
        public string? Value { get; set; }
        public bool IsOut { get; set; }
        public string? Default { get; set; }

        public static OsveArgument FromTemplateArgumentInfo(TemplateArgumentInfo arg)
        {
            return new OsveArgument
            {
                Name = arg.Name.Name,
                Type = arg.Name.Type.ToString(),
                IsOut = arg.IsOut,
                Default = arg.DefaultValue
            };
        }

        public TemplateArgumentInfo ToTemplateArgumentInfo()
        {
            // Enum.Parse is case-sensitive and throws if Type is null or not a RuntimeValueType
            // name, so Type should hold a name produced by that enum's ToString.
            var type = (RuntimeValueType)Enum.Parse(typeof(RuntimeValueType), Type!);

            // Out arguments use the flag constructor, so Default is dropped and only in-arguments
            // keep it.
            if (IsOut)
            {
                return new TemplateArgumentInfo(new RuntimeVariableName(Name!, type), true);

            }
            else
            {
                return new TemplateArgumentInfo(new RuntimeVariableName(Name!, type), Default);
            }
        }

        public RuntimeVariableName ToRuntimeVariableName()
        {
            var type = (RuntimeValueType)Enum.Parse(typeof(RuntimeValueType), Type!);
            return new RuntimeVariableName(Name!, type);
        }

        /// <summary>
        /// IsOut and Default stay false and null, and the optional value goes to Value, which
        /// FromTemplateArgumentInfo never sets.
        /// </summary>
        public static OsveArgument FromRuntimeVariableName(RuntimeVariableName var, string? value = null)
        {
            return new OsveArgument
            {
                Name = var.Name,
                Type = var.Type.ToString(),
                Value = value
            };
        }
    }
}
