#nullable enable
namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// The name of a log scope; each nested block or operation pushes its own.
/// </summary>
public sealed class ScopeIdentifier
{
    private ScopeIdentifier(string localName)
    {
        this.LocalName = localName;
    }

    public static ScopeIdentifier Root { get; } = new(string.Empty);

    public string LocalName { get; }

    public ScopeIdentifier Push(string localName) => new(localName ?? string.Empty);
}
