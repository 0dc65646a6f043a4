#nullable enable
using System;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensibility.IssueTrackers;

[Serializable]
public abstract class IssueTrackerProject : SecureResource
{
    /// <summary>
    /// Saved as part of the resource's stored configuration.
    /// </summary>
    [Persistent]
    public string? ProjectName { get; set; }
}
