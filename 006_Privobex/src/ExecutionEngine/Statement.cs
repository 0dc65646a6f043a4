#nullable enable
using System;

namespace Privobex.ExecutionEngine;

/// <summary>
/// A statement of an OtterScript script. Description holds the comment lines written above it.
/// </summary>
public abstract class Statement
{
    private protected Statement()
    {
    }

    public string? Description { get; set; }

    public void Write(ScriptWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteComment(this.Description);
        this.WriteStatement(writer);
    }

    private protected abstract void WriteStatement(ScriptWriter writer);

    private protected static ScopedStatementBlock Adopt(ScopedStatementBlock block, Statement parent)
    {
        ArgumentNullException.ThrowIfNull(block);
        block.Parent = parent;
        return block;
    }
}
