#nullable enable
using System;
using System.ComponentModel;
using Privobex.Extensibility.Configurations;
using Privobex.Serialization;

namespace Privobex.Extensions.Configurations;

/// <summary>
/// A universal package installed on a server, with the installation record the package registry keeps.
/// </summary>
[DisplayName("Universal Package")]
[Serializable]
public sealed class UniversalPackageConfiguration : PackageConfiguration
{
    [Persistent]
    public string? Group { get; set; }
    [Persistent]
    public string? Path { get; set; }
    [Persistent]
    public bool Cached { get; set; }
    /// <summary>
    /// When the package was installed (ISO 8601 text, as the registry records it).
    /// </summary>
    [Persistent]
    public string? Date { get; set; }
    [Persistent]
    public string? Reason { get; set; }
    [Persistent]
    public string? Tool { get; set; }
    [Persistent]
    public string? User { get; set; }
}
