#nullable enable
using System;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensibility.Git;

/// <summary>
/// A secure resource for a git repository at a remote URL.
/// </summary>
[Serializable]
public abstract class GitRepository : SecureResource
{
    /// <summary>
    /// Saved as part of the resource's stored configuration.
    /// </summary>
    [Persistent]
    public string? RemoteRepositoryUrl { get; set; }
}
