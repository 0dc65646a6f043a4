#nullable enable
using System;
using Renci.SshNet;

namespace Privobex.Ssh;

/// <summary>
/// How to sign in to an SSH server.
/// </summary>
public abstract class SshCredentials
{
    protected SshCredentials(string? userName) => this.UserName = string.IsNullOrEmpty(userName) ? throw new ArgumentNullException(nameof(userName)) : userName;

    public string UserName { get; }

    internal abstract AuthenticationMethod CreateAuthenticationMethod();
}
