#nullable enable
using System;
using Privobex.Ssh;

namespace Privobex.Agents.Ssh;

/// <summary>
/// An SSH server to run an agent through, with the directory the agent's files go to.
/// </summary>
public sealed class SshConnectionInfo(string? hostName, string? tempPath, SshCredentials? credentials, string? hostKeyFingerprint, int port = 22)
{
    public string HostName { get; } = string.IsNullOrWhiteSpace(hostName) ? throw new ArgumentNullException(nameof(hostName)) : hostName;
    public int Port { get; } = port > 0 ? port : 22;
    /// <summary>
    /// Where the agent's files go; the remote user's ~/.privobex-agent when not set.
    /// </summary>
    public string? TempPath { get; } = tempPath;
    public SshCredentials? Credentials { get; } = credentials;
    /// <summary>
    /// The SHA-256 fingerprint (base64) the server's host key must have; any key is accepted when not set.
    /// </summary>
    public string? HostKeyFingerprint { get; } = hostKeyFingerprint;
}
