#nullable enable
using System;
using Privobex.Serialization;

namespace Privobex.Extensibility.SecureResources;

/// <summary>
/// A secure resource that names a Docker repository.
/// </summary>
[Serializable]
public abstract class DockerRepository : SecureResource
{
    [Persistent]
    public string? RepositoryName { get; set; }
}
