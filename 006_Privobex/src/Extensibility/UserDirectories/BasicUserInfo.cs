#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Extensibility.UserDirectories;

/// <summary>
/// A user with a known list of groups. Names compare ignoring case.
/// </summary>
public class BasicUserInfo : IUserDirectoryUser
{
    private readonly HashSet<string> groups;

    public BasicUserInfo(string name, string? displayName = null, string? emailAddress = null, IEnumerable<string>? groups = null)
    {
        this.Name = string.IsNullOrEmpty(name) ? throw new ArgumentNullException(nameof(name)) : name;
        this.DisplayName = string.IsNullOrEmpty(displayName) ? name : displayName;
        this.EmailAddress = emailAddress;
        this.groups = new HashSet<string>(groups ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public string Name { get; }
    public string? DisplayName { get; }
    public string? EmailAddress { get; }
    /// <summary>
    /// Where the user can change the password, when the directory has such a page.
    /// </summary>
    public string? PasswordChangeUrl { get; set; }

    public virtual bool IsMemberOfGroup(string groupName) => groupName != null && this.groups.Contains(groupName);

    public bool Equals(IUserDirectoryUser? other) => this.Equals((IUserDirectoryPrincipal?)other);
    public bool Equals(IUserDirectoryPrincipal? other) => other is IUserDirectoryUser && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => this.Equals(obj as IUserDirectoryPrincipal);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
    public override string ToString() => this.Name;
}
