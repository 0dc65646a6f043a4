#nullable enable
using Privobex.Serialization;

namespace Privobex.Extensibility.Configurations;

/// <summary>
/// A package installed on a server.
/// </summary>
public class PackageConfiguration : PersistedConfiguration
{
    [Persistent]
    [ConfigurationKey]
    public string? PackageName { get; set; }
    [Persistent]
    public string? PackageVersion { get; set; }
    [Persistent]
    public string? ViewPackageUrl { get; set; }
}
