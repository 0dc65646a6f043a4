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
        return new BasicInput(variable);
    }

    private sealed class BasicType(string name) : VariableTemplateType
    {
        public override RichDescription GetDescription() => new(name);
        public override string ToString() => name;
    }

    /// <summary>
    /// An input for the variable's type: a text box (a password box for sensitive values), a list, a checkbox, or the
    /// constant value shown as text. A multiple-choice list posts its selected values joined with commas.
    /// </summary>
    private sealed class BasicInput : VariableTemplateInput, ISimplePostControl
    {
        private readonly IVariableTemplate variable;

        public BasicInput(IVariableTemplate variable)
        {
            this.variable = variable;
            this.Key = variable.Name;
            this.Value = variable.Type == Checkbox ? null : variable.InitialValue;
        }

        public override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var v = this.variable;
            if (v.Type == Constant)
            {
                writer.WriteStartTag("input");
                writer.WriteAttribute("type", "hidden");
                writer.WriteAttribute("name", this.Key);
                writer.WriteAttribute("value", v.InitialValue ?? string.Empty);
                writer.WriteEndTag();
                writer.WriteEncodedText(v.Sensitive ? "(hidden)" : v.InitialValue);
            }
            else if (v.Type == Checkbox)
            {
                var checkedValue = v.ValueWhenChecked ?? "true";
                writer.WriteStartTag("input");
                writer.WriteAttribute("type", "checkbox");
                writer.WriteAttribute("name", this.Key);
                writer.WriteAttribute("value", checkedValue);
                if (string.Equals(v.InitialValue, checkedValue, StringComparison.OrdinalIgnoreCase) || string.Equals(v.InitialValue, "true", StringComparison.OrdinalIgnoreCase))
                    writer.WriteAttribute("checked", "checked");
                writer.WriteEndTag();
            }
            else if (v.Type == List || v is { ListValues.Count: > 0, ListRestrict: true })
            {
                var selected = (v.InitialValue ?? string.Empty).Split(',', StringSplitOptions.TrimEntries);
                writer.WriteStartTag("select");
                writer.WriteAttribute("name", this.Key);
                if (v.ListMultiple)
                    writer.WriteAttribute("multiple", "multiple");
                if (v.Required)
                    writer.WriteAttribute("required", "required");
                foreach (var item in v.ListValues ?? [])
                {
                    writer.WriteStartTag("option");
                    writer.WriteAttribute("value", item);
                    if (selected.Contains(item, StringComparer.OrdinalIgnoreCase))
                        writer.WriteAttribute("selected", "selected");
                    writer.WriteEncodedText(item);
                    writer.WriteEndTag();
                }
                writer.WriteEndTag();
            }
            else
            {
                writer.WriteStartTag("input");
                writer.WriteAttribute("type", v.Sensitive ? "password" : "text");
                writer.WriteAttribute("name", this.Key);
                writer.WriteAttribute("value", this.Value ?? string.Empty);
                if (v.Required)
                    writer.WriteAttribute("required", "required");
                if (!string.IsNullOrEmpty(v.Description))
                    writer.WriteAttribute("placeholder", v.Description);
                writer.WriteEndTag();
            }
        }

        void ISimplePostControl.SetValues(string[] values) => this.Value = values == null ? null : string.Join(",", values);
    }
}
