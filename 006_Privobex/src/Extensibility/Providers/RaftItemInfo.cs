using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Extensibility.Providers;

/// <summary>
/// A raft item and its text.
/// </summary>
public sealed class RaftItemInfo(string id, string name, RaftItemType type, string content)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public RaftItemType Type { get; } = type;
    public string Content { get; } = content;
}
