#nullable enable
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Documentation;
using Privobex.Extensibility.IssueSources;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Editors;

namespace Privobex.Extensibility.VariableTemplates;

/// <summary>
/// How the value of a template variable is entered: the built-in text, list, checkbox and constant types, or a type an
/// extension provides.
/// </summary>
[Serializable]
public abstract class VariableTemplateType
{
    public static VariableTemplateType Text { get; } = new BasicType("Text");
    public static VariableTemplateType List { get; } = new BasicType("List");
    public static VariableTemplateType Checkbox { get; } = new BasicType("Checkbox");
    public static VariableTemplateType Constant { get; } = new BasicType("Constant");

    /// <summary>
    /// One of the built-in types, which have nothing to configure.
    /// </summary>
    public bool IsBasicType => this is BasicType;

    public virtual RichDescription GetDescription() => new(this.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.GetType().Name);

    /// <summary>
    /// The input that prompts for <paramref name="variable"/>.
    /// </summary>
    public virtual VariableTemplateInput CreateInput(IVariableTemplate variable, VariableTemplateContext context)
    {
        ArgumentNullException.ThrowIfNull(variable);
        return new VariableTemplateInput(variable, context);
    }

    private sealed class BasicType(string name) : VariableTemplateType
    {
        public override RichDescription GetDescription() => new(name);
        public override string ToString() => name;
    }
}
