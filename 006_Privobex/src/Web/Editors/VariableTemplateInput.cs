using System;
using System.Linq;
using System.Web.UI;
using Privobex.Extensibility.IssueSources;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Web.Controls;

namespace Privobex.Web.Editors;

/// <summary>
/// The field that prompts for a template variable: a check box, a list, a fixed value, or a text
/// (or, when sensitive, password) box. Value starts as the variable's initial value and becomes
/// the posted value; a multiple-choice list joins its choices with commas.
/// </summary>
public class VariableTemplateInput : Control, ISimplePostControl
{
    private readonly IVariableTemplate variable;

    public VariableTemplateInput(IVariableTemplate variable, VariableTemplateContext context)
    {
        this.variable = variable ?? throw new ArgumentNullException(nameof(variable));
        // A field that is never posted keeps showing the variable's initial value.
        this.Value = variable.InitialValue;
    }

    public string Key { get; set; }
    public string Value { get; set; }

    /// <summary>
    /// The value a checked box posts and is compared against; with no ValueWhenChecked it is
    /// "true".
    /// </summary>
    private string CheckedValue => this.variable.ValueWhenChecked ?? "true";

    void ISimplePostControl.SetValues(string[] values)
    {
        // A constant is rendered as text with no named field, so a post carries nothing for it;
        // returning here keeps the initial value instead of clearing it to null.
        if (this.variable.Type == VariableTemplateType.Constant)
            return;

        // No posted values (an unchecked box, a multiple list with nothing chosen) give null;
        // several choices are joined, e.g. ["a", "b"] gives "a,b".
        this.Value = values == null || values.Length == 0 ? null : string.Join(",", values);
    }

    public void WriteHtml(SlimHtmlTextWriter writer)
    {
        writer.WriteStartTag("div");
        writer.WriteClassAttribute("form-field");

        writer.WriteStartTag("label");
        writer.WriteAttribute("for", this.Key);
        writer.WriteEncodedText(this.variable.Name + ":");
        writer.WriteEndTag();

        var type = this.variable.Type;
        if (type == VariableTemplateType.Checkbox)
        {
            writer.WriteStartTag("input");
            writer.WriteAttribute("type", "checkbox");
            this.WriteNameAttributes(writer);
            writer.WriteAttribute("value", this.CheckedValue);
            // The comparison ignores case, so a stored "True" still checks a box whose
            // CheckedValue is "true".
            if (string.Equals(this.Value, this.CheckedValue, StringComparison.OrdinalIgnoreCase))
                writer.WriteAttribute("checked", "checked");
            writer.WriteEndTag();
        }
        else if (type == VariableTemplateType.Constant)
        {
            writer.WriteStartTag("span");
            writer.WriteEncodedText(this.Value);
            writer.WriteEndTag();
        }
        else if (type == VariableTemplateType.List && this.variable.ListRestrict)
        {
            // Mirrors the join in SetValues and trims, so "a, b" selects both "a" and "b"; a null
            // Value selects nothing.
            var selected = (this.Value ?? string.Empty).Split(',', StringSplitOptions.TrimEntries);
            writer.WriteStartTag("select");
            this.WriteNameAttributes(writer);
            if (this.variable.ListMultiple)
                writer.WriteAttribute("multiple", "multiple");
            // An empty first option lets an optional single choice stay unset; a multiple list can
            // already have nothing selected.
            if (!this.variable.ListMultiple && !this.variable.Required)
            {
                writer.WriteStartTag("option");
                writer.WriteAttribute("value", string.Empty);
                writer.WriteEndTag();
            }
            // A restricted list with no values renders an empty select.
            foreach (var item in this.variable.ListValues ?? [])
            {
                writer.WriteStartTag("option");
                writer.WriteAttribute("value", item);
                if (selected.Contains(item))
                    writer.WriteAttribute("selected", "selected");
                writer.WriteEncodedText(item);
                writer.WriteEndTag();
            }
            writer.WriteEndTag();
        }
        else
        {
            // An unrestricted list keeps a free text box and offers its values as suggestions
            // through a datalist; for Key "x" the list id is "x_values".
            var listId = this.variable.ListValues?.Count > 0 ? this.Key + "_values" : null;
            writer.WriteStartTag("input");
            writer.WriteAttribute("type", this.variable.Sensitive ? "password" : "text");
            this.WriteNameAttributes(writer);
            // A sensitive value is never written into the page, so the password box starts empty.
            writer.WriteAttribute("value", this.variable.Sensitive ? null : this.Value);
            writer.WriteAttribute("list", listId);
            if (this.variable.Required)
                writer.WriteAttribute("required", "required");
            writer.WriteEndTag();

            if (listId != null)
            {
                writer.WriteStartTag("datalist");
                writer.WriteAttribute("id", listId);
                foreach (var item in this.variable.ListValues)
                {
                    writer.WriteStartTag("option");
                    writer.WriteAttribute("value", item);
                    writer.WriteEndTag();
                }
                writer.WriteEndTag();
            }
        }

        if (!string.IsNullOrEmpty(this.variable.Description))
        {
            writer.WriteStartTag("div");
            writer.WriteClassAttribute("help-text");
            writer.WriteEncodedText(this.variable.Description);
            writer.WriteEndTag();
        }

        writer.WriteEndTag();
    }

    /// <summary>
    /// The id matches the label's for attribute; the name is what the form posts the value under.
    /// </summary>
    private void WriteNameAttributes(SlimHtmlTextWriter writer)
    {
        writer.WriteAttribute("id", this.Key);
        writer.WriteAttribute("name", this.Key);
    }
}
