#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensions.SecureResources;

[DisplayName("BuildMaster")]
[Description("Connection to a BuildMaster server, accessed with an API key (token credentials).")]
[Serializable]
public sealed class BuildMasterSecureResource : SecureResource
{
    [Persistent]
    [DisplayName("BuildMaster server URL")]
    public string? ServerUrl { get; set; }

    /// <summary>
    /// Only token credentials may be paired with this resource.
    /// </summary>
    public override IReadOnlyList<Type> CompatibleCredentials => [typeof(Credentials.TokenCredentials)];
}
