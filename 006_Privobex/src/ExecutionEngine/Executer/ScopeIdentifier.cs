#nullable enable
namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// The path of a log scope: each nested block or operation pushes its own name.
/// </summary>
public sealed class ScopeIdentifier
{
    private ScopeIdentifier(ScopeIdentifier? parent, string localName)
    {
        this.Parent = parent;
        this.LocalName = localName;
    }

    public static ScopeIdentifier Root { get; } = new(null, string.Empty);

    public ScopeIdentifier? Parent { get; }
    public string LocalName { get; }

    public ScopeIdentifier Push(string localName) => new(this, localName ?? string.Empty);

    public override string ToString() => this.Parent == null || this.Parent.Parent == null ? this.LocalName : this.Parent + " > " + this.LocalName;
}
