#nullable enable

namespace Privobex.UPack;

/// <summary>
/// A package name within an optional group.
/// </summary>
public sealed record UniversalPackageId(string? Group, string Name)
{
    public override string ToString() => string.IsNullOrEmpty(this.Group) ? this.Name : this.Group + "/" + this.Name;
}
