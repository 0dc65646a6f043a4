#nullable enable
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace Privobex.Agents.Ssh;

/// <summary>
/// A Linux machine reached over SSH: file operations through SFTP and shell commands, processes as SSH commands.
/// </summary>
public sealed class SshAgentClient : IRemoteProcessExecuter, IDisposable
{
    private readonly SshClient ssh;
    private readonly SftpClient sftp;
    private AgentEnvironmentInfo? environmentInfo;

    private SshAgentClient(SshClient ssh, SftpClient sftp, string tempPath)
    {
        this.ssh = ssh;
        this.sftp = sftp;
        this.TempPath = tempPath;
    }

    public string TempPath { get; }

    public static async Task<SshAgentClient> ConnectAsync(SshConnectionInfo info, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Checked before any client is created, so a missing login fails without opening a
        // connection.
        if (info.Credentials == null)
            throw new AgentConnectionException($"No credentials are configured for {info.HostName}.", AgentConnectionError.AccessDenied);

        var connection = new ConnectionInfo(info.HostName, info.Port, info.Credentials.UserName, info.Credentials.CreateAuthenticationMethod());
        var ssh = new SshClient(connection);
        var sftp = new SftpClient(connection);
        // The handlers are attached before connecting because the host key is checked during the
        // handshake. Each client makes its own connection and so checks the key separately.
        if (!string.IsNullOrEmpty(info.HostKeyFingerprint))
        {
            ssh.HostKeyReceived += (s, e) => e.CanTrust = string.Equals(e.FingerPrintSHA256, info.HostKeyFingerprint, StringComparison.Ordinal);
            sftp.HostKeyReceived += (s, e) => e.CanTrust = string.Equals(e.FingerPrintSHA256, info.HostKeyFingerprint, StringComparison.Ordinal);
        }

        try
        {
            await ssh.ConnectAsync(cancellationToken).ConfigureAwait(false);
            await sftp.ConnectAsync(cancellationToken).ConfigureAwait(false);
            var tempPath = info.TempPath;
            // Defaults under the SFTP working directory, e.g. "/home/u/" gives
            // "/home/u/.privobex-agent".
            if (string.IsNullOrWhiteSpace(tempPath))
                tempPath = sftp.WorkingDirectory.TrimEnd('/') + "/.privobex-agent";

            return new SshAgentClient(ssh, sftp, tempPath);
        }
        catch
        {
            // Any failure, cancellation included, disposes both clients so no half-open connection
            // is left.
            sftp.Dispose();
            ssh.Dispose();
            throw;
        }
    }

    public async Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync()
    {
        // The first call runs two commands; later calls return the cached value.
        if (this.environmentInfo == null)
        {
            var os = (await this.RunAsync("uname -srm").ConfigureAwait(false)).Trim();
            var host = (await this.RunAsync("hostname").ConfigureAwait(false)).Trim();
            this.environmentInfo = new AgentEnvironmentInfo(PrivobexAgentPlatform.Linux, os, string.Empty, host, this.TempPath);
        }

        return this.environmentInfo;
    }

    public ILinuxFileOperationsExecuter GetFileOps() => new SshFileOperationsExecuter(this.sftp, this);

    public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo) => new SshRemoteProcess(this.ssh, startInfo ?? throw new ArgumentNullException(nameof(startInfo)));
    public async Task<string?> GetEnvironmentVariableValueAsync(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        using var command = this.ssh.CreateCommand("printenv " + Quote(name));
        await command.ExecuteAsync().ConfigureAwait(false);
        // printenv exits non-zero for an unset variable, which maps to null. Only trailing
        // newlines are removed, so other whitespace in the value is kept.
        return command.ExitStatus == 0 ? command.Result.TrimEnd('\n') : null;
    }

    public void Dispose()
    {
        this.sftp.Dispose();
        this.ssh.Dispose();
    }

    /// <summary>
    /// Runs a shell command and returns its output; a non-zero exit throws with its error output.
    /// </summary>
    internal async Task<string> RunAsync(string commandText)
    {
        using var command = this.ssh.CreateCommand(commandText);
        await command.ExecuteAsync().ConfigureAwait(false);
        if (command.ExitStatus != 0)
            throw new IOException($"\"{commandText}\" failed with exit code {command.ExitStatus}: {command.Error}");

        // Output is returned as is, trailing newline included; callers trim it.
        return command.Result;
    }

    /// <summary>
    /// Shell single-quoting: each ' ends the quote, adds an escaped quote and reopens, e.g. it's
    /// becomes 'it'\''s'.
    /// </summary>
    internal static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
