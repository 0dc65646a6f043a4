#nullable enable

namespace Privobex.Extensibility.RaftRepositories;

/// <summary>
/// The first generation of raft repository extensions; <see cref="RaftRepository2"/> replaces it.
/// </summary>
public abstract class RaftRepository
{
    public const string DefaultName = RaftRepository2.DefaultName;
}
