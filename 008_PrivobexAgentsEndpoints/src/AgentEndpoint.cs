#nullable enable
using System;
using Privobex.Agents.Endpoints;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Privobex")]

namespace Privobex.Agents;

/// <summary>
/// Where a push agent listens, and the key its traffic is encrypted with (none: unencrypted).
/// </summary>
public sealed class AgentEndpoint
{
    public AgentEndpoint(string? hostName, int port, byte[]? encryptionKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hostName);
        if (port is <= 0 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));

        this.HostName = hostName;
        this.Port = port;
        this.EncryptionKey = encryptionKey;
    }

    public string HostName { get; }
    public int Port { get; }
    public byte[]? EncryptionKey { get; }
    public AgentEndpointSecurity Security => this.EncryptionKey is { Length: > 0 } ? new SymmetricEncryptionEndpointSecurity() : AgentEndpointSecurity.None;

    /// <summary>
    /// The key as hexadecimal text.
    /// </summary>
    public static string FormatEncryptionKey(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Convert.ToHexString(key);
    }
    /// <summary>
    /// Reads a key written by <see cref="FormatEncryptionKey"/>: 16, 24 or 32 bytes of hexadecimal text.
    /// </summary>
    /// <exception cref="FormatException">The text is not such a key.</exception>
    public static byte[] ParseEncryptionKey(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        byte[] key;
        try
        {
            key = Convert.FromHexString(text.Trim());
        }
        catch (FormatException)
        {
            throw new FormatException("The encryption key must be hexadecimal text.");
        }

        if (key.Length is not (16 or 24 or 32))
            throw new FormatException("The encryption key must be 16, 24 or 32 bytes (32, 48 or 64 hexadecimal digits).");

        return key;
    }

    public override string ToString() => $"{this.HostName}:{this.Port}";
}
