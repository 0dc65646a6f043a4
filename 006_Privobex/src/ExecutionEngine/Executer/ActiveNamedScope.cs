#nullable enable
using Privobex.Diagnostics;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A named log scope of a running execution; the host decides where its messages go.
/// </summary>
public abstract class ActiveNamedScope
{
    protected ActiveNamedScope(ScopeIdentifier current, ActiveNamedScope? parent)
    {
        this.Current = current;
        this.Parent = parent;
    }

    public ScopeIdentifier Current { get; }
    public ActiveNamedScope? Parent { get; }

    public virtual void BeginScope()
    {
    }
    public virtual void EndScope()
    {
    }

    public abstract void Log(LogLevel level, string message);
    public void Log(MessageLevel level, string message) => this.Log((LogLevel)(int)level, message);
}
