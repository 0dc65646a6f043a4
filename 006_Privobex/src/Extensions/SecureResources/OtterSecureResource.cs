#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensions.SecureResources;

[DisplayName("Otter")]
[Description("Connection to a Otter server, accessed with an API key (token credentials).")]
[Serializable]
public sealed class OtterSecureResource : SecureResource
{
    [Persistent]
    [DisplayName("Otter server URL")]
    public string? ServerUrl { get; set; }

    /// <summary>
    /// Only token credentials may be paired with this resource.
    /// </summary>
    public override IReadOnlyList<Type> CompatibleCredentials => [typeof(Credentials.TokenCredentials)];
}
