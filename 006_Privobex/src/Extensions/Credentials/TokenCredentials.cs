#nullable enable
using System;
using System.ComponentModel;
using System.Security;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensions.Credentials;

[DisplayName("Token")]
[Description("An API key or another secret token.")]
[ScriptAlias("Token")]
[Serializable]
public sealed class TokenCredentials : SecureCredentials
{
    /// <summary>
    /// Persisted encrypted; unlike the resource credentials, these have no user name to show.
    /// </summary>
    [Persistent(Encrypted = true)]
    [DisplayName("Token")]
    public SecureString? Token { get; set; }
}
