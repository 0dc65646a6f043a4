#nullable enable
using System.Security;
using Renci.SshNet;

namespace Privobex.Ssh;

public sealed class SshPasswordCredentials(string? userName, SecureString? password) : SshCredentials(userName)
{
    public SecureString? Password { get; } = password;

    /// <summary>
    /// When AH.Unprotect returns null, an empty password is sent.
    /// </summary>
    internal override AuthenticationMethod CreateAuthenticationMethod() => new PasswordAuthenticationMethod(this.UserName, AH.Unprotect(this.Password) ?? string.Empty);
}
