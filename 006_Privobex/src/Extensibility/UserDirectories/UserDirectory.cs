#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;

namespace Privobex.Extensibility.UserDirectories;

/// <summary>
/// A source of users and groups that people sign in with. A directory implements the asynchronous members; the
/// synchronous ones wait for them.
/// </summary>
[Serializable]
public abstract class UserDirectory : ILogSink
{
    /// <summary>
    /// The user of a request that is not signed in.
    /// </summary>
    public static IUserDirectoryUser AnonymousUser { get; } = new BasicUserInfo("Anonymous");
    /// <summary>
    /// The user of a request made with an API key.
    /// </summary>
    public static IUserDirectoryUser ApiKeyUser { get; } = new BasicUserInfo("API Key User");
    /// <summary>
    /// The group every signed-in user is a member of.
    /// </summary>
    public static IUserDirectoryGroup AuthenticatedGroup { get; } = new BasicGroupInfo("Authenticated Users");
    /// <summary>
    /// The group every user, signed in or not, is a member of.
    /// </summary>
    public static IUserDirectoryGroup EveryoneGroup { get; } = new BasicGroupInfo("Everyone");

    public event EventHandler<LogMessageEventArgs>? MessageLogged;

    public virtual RichDescription GetDescription() => new(this.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.GetType().Name);

    public abstract Task<IUserDirectoryUser?> TryGetUserAsync(string userName, CancellationToken cancellationToken = default);
    public abstract Task<IUserDirectoryGroup?> TryGetGroupAsync(string groupName, CancellationToken cancellationToken = default);
    public abstract Task<IUserDirectoryUser?> TryGetAndValidateUserAsync(string userName, string password, CancellationToken cancellationToken = default);
    public abstract IAsyncEnumerable<IUserDirectoryUser> FindUsersAsync(string searchTerm, CancellationToken cancellationToken = default);
    public abstract IAsyncEnumerable<IUserDirectoryGroup> FindGroupsAsync(string searchTerm, CancellationToken cancellationToken = default);
    public abstract IAsyncEnumerable<IUserDirectoryUser> GetGroupMembersAsync(string groupName, CancellationToken cancellationToken = default);
    public virtual IAsyncEnumerable<IUserDirectoryPrincipal> FindPrincipalsAsync(string searchTerm, CancellationToken cancellationToken = default)
        => this.FindUsersAsync(searchTerm, cancellationToken).Cast<IUserDirectoryPrincipal>().Concat(this.FindGroupsAsync(searchTerm, cancellationToken));
    /// <summary>
    /// The user of a logon name given by the web server (integrated authentication), or null.
    /// </summary>
    public virtual ValueTask<IUserDirectoryUser?> TryParseLogonUserAsync(string logonUser, CancellationToken cancellationToken = default) => new((IUserDirectoryUser?)null);
    /// <summary>
    /// A user or, when there is none of that name, a group.
    /// </summary>
    public async Task<IUserDirectoryPrincipal?> TryGetPrincipalAsync(string principalName, CancellationToken cancellationToken = default)
        => (IUserDirectoryPrincipal?)await this.TryGetUserAsync(principalName, cancellationToken).ConfigureAwait(false)
            ?? await this.TryGetGroupAsync(principalName, cancellationToken).ConfigureAwait(false);

    public IUserDirectoryUser? TryGetUser(string userName) => Wait(this.TryGetUserAsync(userName));
    public IUserDirectoryGroup? TryGetGroup(string groupName) => Wait(this.TryGetGroupAsync(groupName));
    public IUserDirectoryPrincipal? TryGetPrincipal(string principalName) => Wait(this.TryGetPrincipalAsync(principalName));
    public IUserDirectoryUser? TryGetAndValidateUser(string userName, string password) => Wait(this.TryGetAndValidateUserAsync(userName, password));
    public IUserDirectoryUser? TryParseLogonUser(string logonUser) => Wait(this.TryParseLogonUserAsync(logonUser).AsTask());
    public IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm) => Wait(this.FindUsersAsync(searchTerm).ToListAsync().AsTask());
    public IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm) => Wait(this.FindGroupsAsync(searchTerm).ToListAsync().AsTask());
    public IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm) => Wait(this.FindPrincipalsAsync(searchTerm).ToListAsync().AsTask());
    public IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName) => Wait(this.GetGroupMembersAsync(groupName).ToListAsync().AsTask());

    public void Log(IMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        this.MessageLogged?.Invoke(this, message as LogMessageEventArgs ?? new LogMessageEventArgs(message.Level, message.Message, message.Category, message.Details));
    }

    private static T Wait<T>(Task<T> task) => task.ConfigureAwait(false).GetAwaiter().GetResult();
}
