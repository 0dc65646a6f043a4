#nullable enable
using System;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensibility.CIServers;

/// <summary>
/// A CI server project kept as a secure resource; ProjectId is persisted and may be unset.
/// </summary>
[Serializable]
public abstract class CIProject : SecureResource
{
    [Persistent]
    public string? ProjectId { get; set; }
}
