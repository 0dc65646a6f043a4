#nullable enable
using System;
using System.ComponentModel;
using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensions.Credentials;

[DisplayName("Username & Password")]
[Description("A user name and a password.")]
[ScriptAlias("UsernamePassword")]
[Serializable]
public sealed class UsernamePasswordCredentials : ResourceCredentials
{
    [Persistent]
    [DisplayName("User name")]
    public string? UserName { get; set; }
    /// <summary>
    /// Persisted encrypted; the user name is not.
    /// </summary>
    [Persistent(Encrypted = true)]
    [DisplayName("Password")]
    public SecureString? Password { get; set; }

    /// <summary>
    /// The description uses the user name alone, so the password never appears; a null name shows
    /// as empty.
    /// </summary>
    public override RichDescription GetDescription() => new(this.UserName ?? string.Empty);
}
