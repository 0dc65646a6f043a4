#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Extensibility.UserDirectories;

public interface IUserDirectoryGroup : IUserDirectoryPrincipal, IEquatable<IUserDirectoryGroup>
{
    /// <summary>
    /// Whether this group is (directly or through nesting) a member of <paramref name="groupName"/>.
    /// </summary>
    bool IsMemberOfGroup(string groupName);
    ValueTask<bool> IsMemberOfGroupAsync(string groupName, CancellationToken cancellationToken = default) => new(this.IsMemberOfGroup(groupName));
}
