using System;
using System.Collections.Generic;

#nullable enable

namespace Privobex.UPack.Net;

/// <summary>
/// A package version as a feed lists it. AllProperties holds every property of the listing: JSON
/// arrays as object[], objects as dictionaries, numbers as long or double.
/// </summary>
public sealed class RemoteUniversalPackageVersion
{
    internal RemoteUniversalPackageVersion(IReadOnlyDictionary<string, object?> properties)
    {
        this.AllProperties = properties;
        this.Group = properties.GetValueOrDefault("group") as string;
        this.Name = properties.GetValueOrDefault("name") as string ?? throw new FormatException("Package listing has no name.");
        this.Version = UniversalPackageVersion.Parse(properties.GetValueOrDefault("version") as string ?? throw new FormatException("Package listing has no version."));
        this.Title = properties.GetValueOrDefault("title") as string;
        this.Description = properties.GetValueOrDefault("description") as string;
        this.Icon = properties.GetValueOrDefault("icon") as string;
        this.PublishedDate = properties.GetValueOrDefault("published") is string published ? DateTimeOffset.Parse(published, System.Globalization.CultureInfo.InvariantCulture) : default;
    }

    public string? Group { get; }
    public string Name { get; }
    public UniversalPackageVersion Version { get; }
    public string? Title { get; }
    public string? Description { get; }
    public string? Icon { get; }
    public DateTimeOffset PublishedDate { get; }
    public IReadOnlyDictionary<string, object?> AllProperties { get; }
}
