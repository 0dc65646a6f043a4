#nullable enable
using System;
using System.Collections.Generic;

namespace Privobex.ExecutionEngine;

/// <summary>
/// A list of statements with the templates declared beside them. Parent is the statement whose
/// body the block is, or null for a script's root block.
/// </summary>
public sealed class ScopedStatementBlock
{
    public ScopedStatementBlock(params Statement[] statements)
        : this((IEnumerable<Statement>)statements)
    {
    }
    public ScopedStatementBlock(IEnumerable<Statement> statements, IEnumerable<NamedTemplate>? templates = null)
    {
        ArgumentNullException.ThrowIfNull(statements);
        this.Statements = new ScriptArray<Statement>(statements);

        var templateMap = new Dictionary<string, NamedTemplate>(StringComparer.OrdinalIgnoreCase);
        foreach (var template in templates ?? [])
        {
            if (!templateMap.TryAdd(template.Name, template))
                throw new ArgumentException($"Template {template.Name} is declared more than once.");
        }

        this.Templates = templateMap;
    }

    public ScriptArray<Statement> Statements { get; }
    public IReadOnlyDictionary<string, NamedTemplate> Templates { get; }
    public Statement? Parent { get; internal set; }

    /// <summary>
    /// Writes the templates, then the statements, one after another at the writer's indentation.
    /// </summary>
    public void Write(ScriptWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        bool first = true;
        foreach (var template in this.Templates.Values)
        {
            if (!first)
                writer.WriteLine(string.Empty);
            template.Write(writer);
            first = false;
        }

        if (!first && this.Statements.Count > 0)
            writer.WriteLine(string.Empty);

        foreach (var statement in this.Statements)
            statement.Write(writer);
    }

    internal void WriteBraced(ScriptWriter writer)
    {
        writer.WriteLine("{");
        writer.Indent++;
        this.Write(writer);
        writer.Indent--;
        writer.WriteLine("}");
    }

    internal NamedTemplate? TryGetTemplate(string name) => this.Templates.GetValueOrDefault(name);
}
