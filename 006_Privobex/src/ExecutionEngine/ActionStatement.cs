#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Privobex.ExecutionEngine;

/// <summary>
/// An operation call: Name positional (Arg: value, Output =&gt; $variable);
/// </summary>
public sealed class ActionStatement : Statement
{
    public ActionStatement(QualifiedName actionName, IEnumerable<KeyValuePair<string, string>>? arguments = null, IEnumerable<string>? positionalArguments = null, IEnumerable<KeyValuePair<string, RuntimeVariableName>>? outArguments = null)
    {
        this.ActionName = actionName ?? throw new ArgumentNullException(nameof(actionName));
        this.Arguments = ToMap(arguments);
        // Copied into a list, so later changes to the sequence that was passed in do not reach the
        // statement.
        this.PositionalArguments = (positionalArguments ?? []).ToList().AsReadOnly();
        this.OutArguments = ToMap(outArguments);
    }
    public ActionStatement(string actionName, IEnumerable<KeyValuePair<string, string>>? arguments = null, IEnumerable<string>? positionalArguments = null, IEnumerable<KeyValuePair<string, RuntimeVariableName>>? outArguments = null)
        : this(QualifiedName.Parse(actionName), arguments, positionalArguments, outArguments)
    {
    }

    public QualifiedName ActionName { get; }
    public ReadOnlyDictionary<string, string> Arguments { get; }
    public IReadOnlyList<string> PositionalArguments { get; }
    public ReadOnlyDictionary<string, RuntimeVariableName> OutArguments { get; }

    internal static ReadOnlyDictionary<string, T> ToMap<T>(IEnumerable<KeyValuePair<string, T>>? pairs)
    {
        // Keys ignore case, and a later duplicate replaces the earlier one: "Name" given after
        // "name" keeps only the second value.
        var map = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in pairs ?? [])
            map[pair.Key] = pair.Value;
        return map.AsReadOnly();
    }

    private protected override void WriteStatement(ScriptWriter writer)
    {
        var text = this.ActionName.FullName;
        // All positional arguments are joined with ", " and formatted as one value.
        if (this.PositionalArguments.Count > 0)
            text += " " + ScriptWriter.FormatValue(string.Join(", ", this.PositionalArguments), ScriptWriter.ValueContext.Positional);

        WriteCall(writer, text, this.Arguments, this.OutArguments);
    }

    internal static void WriteCall(ScriptWriter writer, string head, IReadOnlyDictionary<string, string> arguments, IReadOnlyDictionary<string, RuntimeVariableName> outArguments)
    {
        // Named arguments come first, then outputs, written as Key => $variable.
        var args = arguments.Select(a => a.Key + ": " + ScriptWriter.FormatValue(a.Value, ScriptWriter.ValueContext.Argument))
            .Concat(outArguments.Select(a => a.Key + " => " + a.Value))
            .ToList();

        // With no arguments the output is "Name;". One argument without a newline stays on the
        // same line, as "Name (Arg: value);". Otherwise each argument goes on its own indented
        // line, with a comma after every one but the last.
        if (args.Count == 0)
        {
            writer.WriteLine(head + ";");
        }
        else if (args.Count == 1 && !args[0].Contains('\n'))
        {
            writer.WriteLine(head + " (" + args[0] + ");");
        }
        else
        {
            writer.WriteLine(head + " (");
            writer.Indent++;
            for (int i = 0; i < args.Count; i++)
                writer.WriteLine(args[i] + (i < args.Count - 1 ? "," : string.Empty));
            writer.Indent--;
            writer.WriteLine(");");
        }
    }
}
