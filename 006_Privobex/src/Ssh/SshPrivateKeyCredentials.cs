#nullable enable
using System.IO;
using System.Security;
using System.Text;
using Renci.SshNet;

namespace Privobex.Ssh;

/// <summary>
/// A user name and a private key (PEM or OpenSSH text), with the passphrase that protects the key, if any.
/// </summary>
public sealed class SshPrivateKeyCredentials(string? userName, SecureString? privateKey, SecureString? passphrase) : SshCredentials(userName)
{
    public SecureString? PrivateKey { get; } = privateKey;
    public SecureString? Passphrase { get; } = passphrase;

    internal override AuthenticationMethod CreateAuthenticationMethod()
    {
        using var key = new MemoryStream(Encoding.UTF8.GetBytes(AH.Unprotect(this.PrivateKey) ?? string.Empty));
        var passphrase = AH.Unprotect(this.Passphrase);
        return new PrivateKeyAuthenticationMethod(this.UserName, string.IsNullOrEmpty(passphrase) ? new PrivateKeyFile(key) : new PrivateKeyFile(key, passphrase));
    }
}
