#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// Helpers over <see cref="IRemoteProcessExecuter"/>.
/// </summary>
public static class RemoteProcessExecuter
{
    /// <summary>
    /// What the machine is, found out from its environment variables and a command that prints the system's version.
    /// </summary>
    public static async Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync(this IRemoteProcessExecuter executer)
    {
        ArgumentNullException.ThrowIfNull(executer);

        // Windows only when OS equals "Windows_NT", ignoring case. A missing or other value is
        // treated as Linux.
        bool windows = string.Equals(await executer.GetEnvironmentVariableValueAsync("OS").ConfigureAwait(false), "Windows_NT", StringComparison.OrdinalIgnoreCase);
        var os = windows
            ? await RunAsync(executer, "cmd.exe", "/c ver").ConfigureAwait(false)
            : await RunAsync(executer, "uname", "-srm").ConfigureAwait(false);
        var machine = await executer.GetEnvironmentVariableValueAsync(windows ? "COMPUTERNAME" : "HOSTNAME").ConfigureAwait(false);
        var temp = await executer.GetEnvironmentVariableValueAsync(windows ? "TEMP" : "TMPDIR").ConfigureAwait(false);

        return new AgentEnvironmentInfo(
            windows ? PrivobexAgentPlatform.Windows : PrivobexAgentPlatform.Linux,
            os,
            string.Empty,
            machine ?? string.Empty,
            temp ?? (windows ? @"C:\Windows\Temp" : "/tmp")
        );
    }

    /// <summary>
    /// Runs a process and returns its standard output, trimmed.
    /// </summary>
    public static async Task<string> RunAsync(this IRemoteProcessExecuter executer, string fileName, string? arguments, CancellationToken cancellationToken = default)
    {
        var lines = new List<string>();
        using var process = executer.CreateProcess(new RemoteProcessStartInfo { FileName = fileName, Arguments = arguments });
        // Attached before Start so that no early output is missed. The lock is there because
        // events may arrive on other threads.
        process.OutputDataReceived += (s, e) =>
        {
            lock (lines)
                lines.Add(e.Data);
        };
        process.Start();
        await process.WaitAsync(cancellationToken).ConfigureAwait(false);

        lock (lines)
            return string.Join(Environment.NewLine, lines).Trim();
    }
}
