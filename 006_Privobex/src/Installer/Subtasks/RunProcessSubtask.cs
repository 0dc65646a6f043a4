#nullable enable
using System;
using System.Diagnostics;

namespace Privobex.Installer.Subtasks;

public sealed class RunProcessSubtask : InstallationSubtask
{
    public string FileName { get; set; } = null!;
    public string? Arguments { get; set; }
    public string? WorkingDirectory { get; set; }

    protected internal override void Execute(InstallationTask task)
    {
        var startInfo = new ProcessStartInfo(this.FileName, this.Arguments ?? string.Empty)
        {
            WorkingDirectory = this.WorkingDirectory ?? string.Empty,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        using var process = new Process { StartInfo = startInfo };
        // Stdout is logged as debug and stderr as warnings; null Data marks the end of the stream.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) task.LogDebug(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) task.LogWarning(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The parameterless WaitForExit also waits for the redirected output handlers to finish.
        process.WaitForExit();

        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{this.FileName} exited with code {process.ExitCode}.");
    }
}
