#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Extensibility.ScriptLanguages;

/// <summary>
/// A language that scripts in rafts are written in: how its files are named, how their parameters are declared, and which
/// operation runs them. A script is called with its name as the first argument and its parameter values in a map
/// argument named Parameters.
/// </summary>
public abstract class ScriptLanguageInfo
{
    public abstract string LanguageName { get; }
    /// <summary>
    /// The file extension of the language's scripts, with the leading dot.
    /// </summary>
    public abstract string FileExtension { get; }
    public abstract string SyntaxName { get; }
    public abstract Type CallOperationType { get; }
    public abstract ScriptParameterUsage ParameterUsage { get; }
    public virtual Type? EnsureOperationType => null;
    public virtual Type? VerifyOperationType => null;
    public virtual FileResource? Icon => null;

    public ScriptInfo GetScriptInfo(RaftItem2 script)
    {
        ArgumentNullException.ThrowIfNull(script);

        ScriptInfo info;
        try
        {
            info = this.ParseScriptInfo(script);
        }
        catch (Exception ex)
        {
            info = new ScriptInfo(ex);
        }

        info.Language = this;
        info.FileName = script.ItemName;
        return info;
    }

    /// <summary>
    /// The statement that calls a script through <see cref="CallOperationType"/>.
    /// </summary>
    public ActionStatement GetActionStatement(ScriptStatementInfo info, IReadOnlyDictionary<string, string>? additionalArguments)
    {
        ArgumentNullException.ThrowIfNull(info);

        var operationType = info.OperationType ?? this.CallOperationType;
        var alias = ScriptAliasAttribute.GetPreferredScriptAlias(operationType)?.Alias ?? operationType.Name;
        var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (info.Parameters.Count > 0)
            arguments["Parameters"] = "%(" + string.Join(", ", info.Parameters.Select(p => p.Key + ": " + Quote(p.Value))) + ")";
        if (additionalArguments != null)
        {
            foreach (var a in additionalArguments)
                arguments[a.Key] = a.Value;
        }

        return new ActionStatement(
            new QualifiedName(alias, ScriptNamespaceAttribute.GetScriptNamespace(operationType)),
            arguments,
            [info.ScriptName],
            new Dictionary<string, RuntimeVariableName>()
        );
    }
    /// <summary>
    /// Reads a statement written by <see cref="GetActionStatement"/>.
    /// </summary>
    public ScriptStatementInfo ReadActionStatement(ActionStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);

        var name = statement.PositionalArguments.FirstOrDefault()
            ?? statement.Arguments.FirstOrDefault(a => string.Equals(a.Key, "Name", StringComparison.OrdinalIgnoreCase)).Value
            ?? string.Empty;
        var map = statement.Arguments.FirstOrDefault(a => string.Equals(a.Key, "Parameters", StringComparison.OrdinalIgnoreCase)).Value;

        return new ScriptStatementInfo(name, ParseMap(map), this.CallOperationType);
    }

    protected abstract ScriptInfo ParseScriptInfo(RaftItem2 script);

    private static string Quote(string? value) => "\"" + (value ?? string.Empty).Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$").Replace("@", "`@").Replace("%", "`%") + "\"";

    /// <summary>
    /// Reads a literal map, <c>%(key: value, key: "quoted value")</c>; a backtick escapes the next character in a quoted value.
    /// </summary>
    private static Dictionary<string, string> ParseMap(string? text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || !text.StartsWith("%(") || !text.EndsWith(')'))
            return result;

        int i = 2, end = text.Length - 1;
        while (i < end)
        {
            int colon = text.IndexOf(':', i);
            if (colon < 0 || colon >= end)
                break;

            var key = text[i..colon].Trim().TrimStart(',').Trim();
            i = colon + 1;
            while (i < end && char.IsWhiteSpace(text[i]))
                i++;

            var value = new StringBuilder();
            if (i < end && text[i] == '"')
            {
                for (i++; i < end && text[i] != '"'; i++)
                {
                    if (text[i] == '`' && i + 1 < end)
                        i++;
                    value.Append(text[i]);
                }
                i++;
            }
            else
            {
                for (; i < end && text[i] != ','; i++)
                    value.Append(text[i]);
            }

            while (i < end && text[i] != ',')
                i++;
            i++;

            if (key.Length > 0)
                result[key] = value.ToString().Trim();
        }

        return result;
    }
}
