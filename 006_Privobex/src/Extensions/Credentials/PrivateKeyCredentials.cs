#nullable enable
using System;
using System.ComponentModel;
using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensions.Credentials;

[DisplayName("Private Key")]
[Description("A user name and a private key (PEM), with the passphrase that protects the key, if any.")]
[ScriptAlias("PrivateKey")]
[Serializable]
public sealed class PrivateKeyCredentials : ResourceCredentials
{
    [Persistent]
    [DisplayName("User name")]
    public string? UserName { get; set; }
    /// <summary>
    /// Persisted encrypted; only the user name is stored in plain text.
    /// </summary>
    [Persistent(Encrypted = true)]
    [DisplayName("Private key")]
    public SecureString? PrivateKey { get; set; }
    [Persistent(Encrypted = true)]
    [DisplayName("Passphrase")]
    public SecureString? Passphrase { get; set; }

    /// <summary>
    /// Only the user name is described, never the key or passphrase; a null name gives an empty
    /// description.
    /// </summary>
    public override RichDescription GetDescription() => new(this.UserName ?? string.Empty);
}
