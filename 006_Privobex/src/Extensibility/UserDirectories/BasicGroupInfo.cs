#nullable enable
using System;

namespace Privobex.Extensibility.UserDirectories;

/// <summary>
/// A group known by name only; it is a member of no other group.
/// </summary>
public class BasicGroupInfo(string name) : IUserDirectoryGroup
{
    public string Name { get; } = string.IsNullOrEmpty(name) ? throw new ArgumentNullException(nameof(name)) : name;
    public string? DisplayName => this.Name;

    /// <summary>
    /// Knows no nesting; subclasses override this to report memberships.
    /// </summary>
    public virtual bool IsMemberOfGroup(string groupName) => false;

    public bool Equals(IUserDirectoryGroup? other) => this.Equals((IUserDirectoryPrincipal?)other);
    /// <summary>
    /// Equal only to other groups with the same name, ignoring case; a user of that name is never
    /// equal.
    /// </summary>
    public bool Equals(IUserDirectoryPrincipal? other) => other is IUserDirectoryGroup && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => this.Equals(obj as IUserDirectoryPrincipal);
    /// <summary>
    /// Ignores case so that equal groups have equal hashes.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
    public override string ToString() => this.Name;
}
