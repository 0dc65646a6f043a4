#nullable enable
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Security;

/// <summary>
/// Decides what a user may do, from the privileges granted to the user and the user's groups.
/// </summary>
public interface ITaskChecker
{
    bool CanPerformAnyTask(IUserDirectoryUser user);
    /// <summary>
    /// Returns the id of the privilege that decides the task: positive when granted, negative when denied, 0 when none applies.
    /// </summary>
    int FindPrivilege(IUserDirectoryUser user, in ScopedTask scopedTask);
}
