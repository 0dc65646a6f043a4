/*
 * Converts between the execution engine's argument and variable types and the string-based objects
 * the plan editor works with, and lists scriptable operations as editor library entries.
 * TsArgument stores a value type as its lowercased enum name, and the reverse conversions parse
 * that name case-insensitively, so a type round-trips back to the same enum value.
 * FromOperationComponents filters extension components by their attributes and yields one action
 * entry for each component it keeps, with the action name built from the resolved alias and
 * namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine;

namespace Privobex.Otter.PlanEditor
{
    /// <summary>
    /// Editor-side form of a template parameter or variable, where Type holds the lowercased
    /// RuntimeValueType name, for example Vector becomes "vector".
    /// </summary>
    public class TsArgument
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public bool IsOut { get; set; }
        public string Default { get; set; }

        /// <summary>
        /// Value is left null here; only the name, type, out flag and default are copied from the
        /// engine argument.
        /// </summary>
        public static TsArgument FromTemplateArgumentInfo(TemplateArgumentInfo arg)
        {
            return new TsArgument
            {
                Name = arg.Name.Name,
                Type = arg.Name.Type.ToString().ToLower(),
                IsOut = arg.IsOut,
                Default = arg.DefaultValue
            };
        }

        public TemplateArgumentInfo ToTemplateArgumentInfo()
        {
            // The TryParse result is ignored, so a Type string that names no enum member leaves
            // runtimeValueType at default(RuntimeValueType) instead of failing.
            System.Enum.TryParse(Type, true, out RuntimeValueType runtimeValueType);

            // Out parameters use the overload that takes a flag and carries no default, so any
            // Default on an out argument is dropped.
            if (IsOut)
                return new TemplateArgumentInfo(new RuntimeVariableName(Name, runtimeValueType), true);
            else
                return new TemplateArgumentInfo(new RuntimeVariableName(Name, runtimeValueType), Default);
        }

        public RuntimeVariableName ToRuntimeVariableName()
        {
            System.Enum.TryParse(Type, true, out RuntimeValueType runtimeValueType);
            return new RuntimeVariableName(Name, runtimeValueType);
        }

        /// <summary>
        /// The optional value fills Value, which is how global declarations carry their assigned
        /// value into the editor model.
        /// </summary>
        public static TsArgument FromRuntimeVariableName(RuntimeVariableName var, string value = null)
        {
            return new TsArgument { Name = var.Name, Type = var.Type.ToString().ToLower(), Value = value };
        }
    }

    public class TsLibraryStatement
    {
        public string StatementType { get; set; }
        public string ActionName { get; set; }
        public string TemplateName { get; set; }
        public IEnumerable<string> Tags { get; set; } = Enumerable.Empty<string>();
        public string ShortDescription { get; set; }
        public string LongDescription { get; set; }
        public string VariableName { get; set; }
        public IEnumerable<TsArgument> TemplateArguments { get; set; } = Enumerable.Empty<TsArgument>();
        public IEnumerable<TsArgument> TemplateOutputArguments { get; set; } = Enumerable.Empty<TsArgument>();
        public IEnumerable<string> PositionalArguments { get; set; }

        /// <summary>
        /// This is a lazy iterator, so the filtering below runs only as the caller enumerates the
        /// result.
        /// </summary>
        public static IEnumerable<TsLibraryStatement> FromOperationComponents(IEnumerable<Privobex.Extensibility.ExtensionComponent> operationComponents)
        {
            foreach (var component in operationComponents)
            {
                // Components marked Undisclosed, or EditorBrowsable with state Never, are hidden
                // from the library.
                if (component.ComponentType.GetCustomAttribute<UndisclosedAttribute>() != null)
                {
                    continue;
                }

                if (component.ComponentType.GetCustomAttribute<System.ComponentModel.EditorBrowsableAttribute>()?.State == System.ComponentModel.EditorBrowsableState.Never)
                {
                    continue;
                }

                // A CollectOperation subclass is listed only when at least one of its public
                // properties has a ScriptAlias attribute.
                if (component.ComponentType.IsSubclassOf(typeof(Privobex.Extensibility.Operations.CollectOperation)))
                {
                    if (!component.ComponentType.GetProperties().Any(p => Attribute.IsDefined(p, typeof(Privobex.Extensibility.ScriptAliasAttribute))))
                    {
                        // skip a CollectOperation that has no scriptable operation
                        continue;
                    }
                }

                // The namespace comes from the type's attribute first, then the assembly's
                // attribute, and finally the assembly's simple name.
                var nsAttr = component.ComponentType.GetCustomAttribute<Privobex.Extensibility.ScriptNamespaceAttribute>() ??
                             component.ComponentType.Assembly.GetCustomAttribute<Privobex.Extensibility.ScriptNamespaceAttribute>() ??
                             new Privobex.Extensibility.ScriptNamespaceAttribute(component.ComponentType.Assembly.GetName().Name);

                var aliasAttr = (component.ComponentType.GetCustomAttribute<Privobex.Extensibility.ScriptAliasAttribute>()) ??
                                new Privobex.Extensibility.ScriptAliasAttribute(component.ComponentType.Name);

                // With PreferUnqualified the alias stands alone; otherwise it is qualified with
                // the resolved namespace.
                var aliasName = nsAttr.PreferUnqualified ? new QualifiedName(aliasAttr.Alias) : new QualifiedName(aliasAttr.Alias, nsAttr.Namespace);

                // Only the action fields are filled; TemplateName, the argument lists and
                // PositionalArguments keep their defaults.
                yield return new TsLibraryStatement
                {
                    StatementType = "ActionStatement",
                    ActionName = aliasName.ToString(),
                    Tags = component.Tags,
                    ShortDescription = component.Name,
                    LongDescription = component.Description
                };
            }
        }
    }
}
