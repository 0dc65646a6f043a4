#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Extensibility.ScriptLanguages;

/// <summary>
/// A parameter a script declares.
/// </summary>
public sealed class ScriptParameterInfo
{
    /// <summary>
    /// A blank name is rejected here as well as by Parse.
    /// </summary>
    public ScriptParameterInfo(string name) => this.Name = string.IsNullOrWhiteSpace(name) ? throw new ArgumentNullException(nameof(name)) : name;

    public string Name { get; }
    public string? Description { get; set; }
    public string? DefaultValue { get; set; }
    public bool Optional { get; set; }
    public bool Sensitive { get; set; }
    public string? Category { get; set; }
    public string? ValidationExpression { get; set; }
    public ScriptParameterType Type { get; set; }
    public ScriptParameterUsage Usage { get; set; }
    public IReadOnlyList<string>? SuggestableValues { get; set; }

    /// <summary>
    /// Reads a parameter declaration: <c>Name (option, option...) description</c>, where the options, all optional, are a
    /// type (text, boolean, switch, list), <c>optional</c>, <c>sensitive</c>, <c>input</c>, <c>output</c>, <c>env</c>,
    /// <c>arg</c>, <c>default=value</c>, <c>values=a|b|c</c>, <c>category=name</c> and <c>pattern=regex</c>.
    /// </summary>
    /// <exception cref="FormatException">The text is not a valid declaration.</exception>
    public static ScriptParameterInfo Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new FormatException("The parameter declaration is empty.");

        text = text.Trim();
        int nameEnd = 0;
        // The name ends at the first character that is not a letter, digit, '_', '-' or '.':
        // "Target.Path (list) Files" gives the name "Target.Path".
        while (nameEnd < text.Length && (char.IsLetterOrDigit(text[nameEnd]) || text[nameEnd] is '_' or '-' or '.'))
            nameEnd++;

        if (nameEnd == 0)
            throw new FormatException($"\"{text}\" does not begin with a parameter name.");

        var info = new ScriptParameterInfo(text[..nameEnd]);
        var rest = text[nameEnd..].TrimStart();

        if (rest.StartsWith('('))
        {
            // The first ')' closes the options, and they are split on commas, so option values can
            // contain neither.
            int close = rest.IndexOf(')');
            if (close < 0)
                throw new FormatException($"The options of parameter {info.Name} are missing a closing parenthesis.");

            // A later type option overrides an earlier one; usage options add up.
            foreach (var option in rest[1..close].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                info.ApplyOption(option);

            rest = rest[(close + 1)..].TrimStart();
        }

        info.Description = rest.Length > 0 ? rest : null;
        // Input applies only when no usage option was given, so "(env)" gives Environment alone.
        if (info.Usage == ScriptParameterUsage.Default)
            info.Usage = ScriptParameterUsage.Input;

        return info;
    }

    private void ApplyOption(string option)
    {
        // Option keys ignore case. An option without '=' matches none of the value cases, so a
        // bare "default" is an unknown option.
        var eq = option.IndexOf('=');
        var key = (eq < 0 ? option : option[..eq]).Trim().ToLowerInvariant();
        var value = eq < 0 ? null : option[(eq + 1)..].Trim();

        switch (key)
        {
            case "text":
                this.Type = ScriptParameterType.Text;
                break;
            case "boolean" or "bool":
                this.Type = ScriptParameterType.Boolean;
                break;
            case "switch":
                this.Type = ScriptParameterType.Switch;
                break;
            case "list":
                this.Type = ScriptParameterType.List;
                break;
            case "optional":
                this.Optional = true;
                break;
            case "sensitive":
                this.Sensitive = true;
                break;
            case "input":
                this.Usage |= ScriptParameterUsage.Input;
                break;
            case "output":
                this.Usage |= ScriptParameterUsage.Output;
                break;
            case "env":
                this.Usage |= ScriptParameterUsage.Environment;
                break;
            case "arg":
                this.Usage |= ScriptParameterUsage.Argument;
                break;
            // A default value makes the parameter optional.
            case "default" when value != null:
                this.DefaultValue = value;
                this.Optional = true;
                break;
            case "values" when value != null:
                // Empty entries are dropped: "a||b" gives [a, b].
                this.SuggestableValues = value.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
                break;
            case "category" when value != null:
                this.Category = value;
                break;
            case "pattern" when value != null:
                this.ValidationExpression = value;
                break;
            default:
                throw new FormatException($"Unknown option \"{option}\" for parameter {this.Name}.");
        }
    }
}
