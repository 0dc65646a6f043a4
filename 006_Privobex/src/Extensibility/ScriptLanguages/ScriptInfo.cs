#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Privobex.Extensibility.ScriptLanguages;

/// <summary>
/// What a script declares (summary and parameters), or why it could not be read.
/// </summary>
public sealed class ScriptInfo
{
    public ScriptInfo(Exception loadError)
    {
        this.LoadError = loadError ?? throw new ArgumentNullException(nameof(loadError));
        this.Parameters = [];
        this.LoadWarnings = [];
    }
    public ScriptInfo(IEnumerable<ScriptParameterInfo>? parameters, string? summary = null, IEnumerable<string>? warnings = null)
    {
        this.Parameters = parameters?.ToList() ?? [];
        this.Summary = summary;
        this.LoadWarnings = warnings?.ToList() ?? [];
    }

    public IReadOnlyList<ScriptParameterInfo> Parameters { get; }
    public string? Summary { get; }
    public Exception? LoadError { get; }
    public IReadOnlyList<string> LoadWarnings { get; }
    public ScriptLanguageInfo Language { get; internal set; } = null!;
    public string FileName { get; internal set; } = string.Empty;

    /// <summary>
    /// The arguments string a new job template starts with: each argument parameter passed as its variable; null when there are none.
    /// </summary>
    public string? DefaultArgumentsFormat => string.Join(" ", this.Parameters.Where(p => p.Usage.HasFlag(ScriptParameterUsage.Argument)).Select(p => "$" + p.Name)) is { Length: > 0 } args ? args : null;

    /// <summary>
    /// Text that shows how the script is run with <paramref name="arguments"/>.
    /// </summary>
    public string GetCommandLineInstructions(string? arguments)
    {
        var text = new StringBuilder(this.FileName);
        if (!string.IsNullOrWhiteSpace(arguments))
            text.Append(' ').Append(arguments.Trim());

        foreach (var p in this.Parameters.Where(p => p.Usage.HasFlag(ScriptParameterUsage.Argument)))
            text.Append(" <").Append(p.Name).Append('>');

        return text.ToString();
    }
}
