#nullable enable
using System;

namespace Privobex.ExecutionEngine;

/// <summary>
/// if predicate { ... } else { ... }; an else branch that is a single undescribed if statement is
/// written as else if.
/// </summary>
public sealed class PredicateStatement : Statement
{
    public PredicateStatement(Predicate predicate, ScopedStatementBlock trueStatements, ScopedStatementBlock? falseStatements = null)
    {
        this.Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        // Adopt points each branch block's Parent at this statement.
        this.TrueStatements = Adopt(trueStatements, this);
        if (falseStatements != null)
            this.FalseStatements = Adopt(falseStatements, this);
    }

    public Predicate Predicate { get; }
    public ScopedStatementBlock TrueStatements { get; }
    public ScopedStatementBlock? FalseStatements { get; }

    private protected override void WriteStatement(ScriptWriter writer) => this.Write(writer, "if ");

    private void Write(ScriptWriter writer, string prefix)
    {
        writer.WriteLine(prefix + this.Predicate);
        this.TrueStatements.WriteBraced(writer);
        if (this.FalseStatements == null)
            return;

        // Only a lone if with no templates and no description collapses to else if; otherwise its
        // comment or templates would be lost, so it keeps a braced else.
        if (this.FalseStatements.Statements.Count == 1 && this.FalseStatements.Templates.Count == 0 && this.FalseStatements.Statements[0] is PredicateStatement { Description: null or "" } elseIf)
        {
            // The nested if writes its condition after else if and then its own branches, so a
            // chain of else ifs recurses here.
            elseIf.Write(writer, "else if ");
        }
        else
        {
            writer.WriteLine("else");
            this.FalseStatements.WriteBraced(writer);
        }
    }
}
