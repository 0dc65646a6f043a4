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
    /// <summary>
    /// An implementation provides this or <see cref="IsMemberOfGroupAsync"/>; each defaults to the other.
    /// </summary>
    bool IsMemberOfGroup(string groupName) => this.IsMemberOfGroupAsync(groupName).AsTask().GetAwaiter().GetResult();
    ValueTask<bool> IsMemberOfGroupAsync(string groupName, CancellationToken cancellationToken = default) => new(this.IsMemberOfGroup(groupName));
}
