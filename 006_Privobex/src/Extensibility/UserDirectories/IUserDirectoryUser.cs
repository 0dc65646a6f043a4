#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Extensibility.UserDirectories;

public interface IUserDirectoryUser : IUserDirectoryPrincipal, IEquatable<IUserDirectoryUser>
{
    string? EmailAddress { get; }

    bool IsMemberOfGroup(string groupName);
    ValueTask<bool> IsMemberOfGroupAsync(string groupName, CancellationToken cancellationToken = default) => new(this.IsMemberOfGroup(groupName));
}
