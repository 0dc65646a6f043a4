#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine;

/// <summary>
/// A template (module) declared in a script: module Name&lt;$a, $b = default, out $c&gt; { ... }.
/// Parameters are keyed by name without sigil.
/// </summary>
public sealed class NamedTemplate
{
    public NamedTemplate(string name, IEnumerable<TemplateArgumentInfo>? parameters, ScopedStatementBlock body)
    {
        if (!IsValidName(name))
            throw new ArgumentException($"\"{name}\" is not a valid module name.", nameof(name));

        this.Name = name;
        this.Body = body ?? throw new ArgumentNullException(nameof(body));

        var map = new Dictionary<string, TemplateArgumentInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in parameters ?? [])
        {
            // Names are compared without sigil and ignoring case, so $a and @A count as the same
            // parameter.
            if (!map.TryAdd(p.Name.Name, p))
                throw new ArgumentException($"Parameter {p.Name.Name} of module {name} is declared more than once.");
        }

        this.Parameters = map;
    }

    public string Name { get; }
    public IReadOnlyDictionary<string, TemplateArgumentInfo> Parameters { get; }
    public ScopedStatementBlock Body { get; }

    public void Write(ScriptWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteLine("module " + this.Name + "<" + string.Join(", ", this.Parameters.Values.Select(p => p.ToString())) + ">");
        this.Body.WriteBraced(writer);
    }

    /// <summary>
    /// Letters, digits, _, - and . are allowed, but the first character may not be - or .
    /// (My.Module passes, .Module fails).
    /// </summary>
    internal static bool IsValidName(string? name) => !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.') && name[0] is not ('-' or '.');
}
