#nullable enable
using System;

namespace Privobex.ExecutionEngine;

/// <summary>
/// A parameter of a named template: an input with an optional default value, or an output.
/// </summary>
public sealed class TemplateArgumentInfo
{
    public TemplateArgumentInfo(RuntimeVariableName name, string? defaultValue)
    {
        this.Name = name ?? throw new ArgumentNullException(nameof(name));
        this.DefaultValue = defaultValue;
    }
    /// <summary>
    /// An output argument never has a default: DefaultValue stays null on this path.
    /// </summary>
    public TemplateArgumentInfo(RuntimeVariableName name, bool isOut)
    {
        this.Name = name ?? throw new ArgumentNullException(nameof(name));
        this.IsOut = isOut;
    }

    public RuntimeVariableName Name { get; }
    public string? DefaultValue { get; }
    public bool IsOut { get; }

    public override string ToString()
    {
        // Out is checked first, so an output never writes a default. An input with a null default
        // writes only its name.
        if (this.IsOut)
            return "out " + this.Name;
        if (this.DefaultValue != null)
            return this.Name + " = " + ScriptWriter.FormatValue(this.DefaultValue, ScriptWriter.ValueContext.Argument);
        return this.Name.ToString();
    }
}
