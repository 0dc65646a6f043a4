/*
 * Represents a user supplied by an outside directory, with its name, contact details and group
 * names. Two such users count as the same when their names match ignoring case.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;

#nullable enable

namespace Privobex.Otter.Security;

public sealed class ExternalUserInfo(string name, string? displayName, string? email, string[] groups) : IUserDirectoryUser
{
    public string Name { get; } = name;
    public string? DisplayName { get; } = displayName;
    public string? EmailAddress { get; } = email;
    public string[] Groups { get; } = groups;

    /// <summary>
    /// The user is a member if the database lists the group for this user name, or if the directory
    /// supplied the group. The database is queried first and synchronously, and both checks ignore
    /// case.
    /// </summary>
    public ValueTask<bool> IsMemberOfGroupAsync(string groupName, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(
            DB.Users_GetUserGroups(this.Name).Where(g => g.Group_Name.Equals(groupName, StringComparison.OrdinalIgnoreCase)).Any()
          || this.Groups.Any(g => g.Equals(groupName, StringComparison.OrdinalIgnoreCase))
        );
    }

    public bool Equals(IUserDirectoryPrincipal other) => Equals(this, other as ExternalUserInfo);
    public bool Equals(IUserDirectoryUser other) => Equals(this, other as ExternalUserInfo);
    public override bool Equals(object obj) => Equals(this, obj as ExternalUserInfo);
    /// <summary>
    /// The hash uses the same case-insensitive comparer as Equals, so "Bob" and "bob" hash alike.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);

    public static bool Equals(ExternalUserInfo? a, ExternalUserInfo? b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a == null | b == null)
            return false;

        return string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }
}
