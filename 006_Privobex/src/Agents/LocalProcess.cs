#nullable enable
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// A process on this machine, with its standard output and error read line by line.
/// </summary>
public sealed class LocalProcess : IRemoteProcess
{
    private readonly Process process;
    private bool started;

    public LocalProcess(RemoteProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);

        // No shell, so all three streams can be redirected. SendInputAsync and both events depend
        // on them.
        var psi = new ProcessStartInfo(startInfo.FileName, startInfo.Arguments ?? string.Empty)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        if (!string.IsNullOrEmpty(startInfo.WorkingDirectory))
            psi.WorkingDirectory = startInfo.WorkingDirectory;
        // Overrides inherited variables of the same name.
        foreach (var v in startInfo.EnvironmentVariables)
            psi.Environment[v.Key] = v.Value;

        this.process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        this.process.OutputDataReceived += (s, e) => this.Raise(this.OutputDataReceived, e.Data);
        this.process.ErrorDataReceived += (s, e) => this.Raise(this.ErrorDataReceived, e.Data);
    }

    public event EventHandler<ProcessDataReceivedEventArgs>? OutputDataReceived;
    public event EventHandler<ProcessDataReceivedEventArgs>? ErrorDataReceived;

    /// <summary>
    /// Null before Start and while running, since HasExited would throw on a process never started.
    /// </summary>
    public int? ExitCode => this.started && this.process.HasExited ? this.process.ExitCode : null;

    public void Start()
    {
        this.process.Start();
        // Set before the reads begin because Terminate and ExitCode check it.
        this.started = true;
        this.process.BeginOutputReadLine();
        this.process.BeginErrorReadLine();
    }
    public async Task WaitAsync(CancellationToken cancellationToken)
    {
        try
        {
            await this.process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kills the process tree before the cancellation propagates.
            this.Terminate();
            throw;
        }
    }
    public async Task SendInputAsync(string line)
    {
        await this.process.StandardInput.WriteLineAsync(line).ConfigureAwait(false);
        await this.process.StandardInput.FlushAsync().ConfigureAwait(false);
    }
    public void Terminate()
    {
        try
        {
            // Kill(true) ends the whole tree. A process exiting in between throws
            // InvalidOperationException, which is ignored.
            if (this.started && !this.process.HasExited)
                this.process.Kill(true);
        }
        catch (InvalidOperationException)
        {
        }
    }
    public void Dispose() => this.process.Dispose();

    private void Raise(EventHandler<ProcessDataReceivedEventArgs>? handler, string? data)
    {
        // Null marks the end of a stream and is not raised.
        if (data != null)
            handler?.Invoke(this, new ProcessDataReceivedEventArgs(data));
    }
}
