using System.Threading.Tasks;

namespace Privobex.Extensibility.RaftRepositories;

/// <summary>
/// A raft whose contents are a copy of an outside source that must be brought up to date before use.
/// </summary>
public interface ISyncRaft
{
    Task SynchronizeAsync();
}
