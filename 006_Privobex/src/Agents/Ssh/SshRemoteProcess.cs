#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace Privobex.Agents.Ssh;

/// <summary>
/// A command run over SSH; its output and error streams are read line by line.
/// </summary>
internal sealed class SshRemoteProcess(SshClient ssh, RemoteProcessStartInfo startInfo) : IRemoteProcess
{
    private SshCommand? command;
    private Stream? input;
    private Task? completion;

    public event EventHandler<ProcessDataReceivedEventArgs>? OutputDataReceived;
    public event EventHandler<ProcessDataReceivedEventArgs>? ErrorDataReceived;

    public int? ExitCode { get; private set; }

    /// <summary>
    /// Builds e.g. cd '/w' &amp;&amp; A='1' 'ls' -l. The assignments apply to the program only, not
    /// to the cd. Variable names and Arguments go in unquoted, so the shell parses them as written.
    /// </summary>
    public void Start()
    {
        var text = new StringBuilder();
        if (!string.IsNullOrEmpty(startInfo.WorkingDirectory))
            text.Append("cd ").Append(SshAgentClient.Quote(startInfo.WorkingDirectory)).Append(" && ");
        foreach (var v in startInfo.EnvironmentVariables)
            text.Append(v.Key).Append('=').Append(SshAgentClient.Quote(v.Value)).Append(' ');
        text.Append(SshAgentClient.Quote(startInfo.FileName));
        if (!string.IsNullOrEmpty(startInfo.Arguments))
            text.Append(' ').Append(startInfo.Arguments);

        this.command = ssh.CreateCommand(text.ToString());
        var execution = this.command.ExecuteAsync();
        this.input = this.command.CreateInputStream();
        // Both streams are read on thread-pool tasks, so the events are raised on background
        // threads.
        var output = ReadLinesAsync(this.command.OutputStream, l => this.OutputDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(l)));
        var error = ReadLinesAsync(this.command.ExtendedOutputStream, l => this.ErrorDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(l)));
        // ExitCode is set only after the command and both readers end, so every line has been
        // raised before WaitAsync returns. The continuation runs even if one of them failed.
        this.completion = Task.WhenAll(execution, output, error).ContinueWith(_ => this.ExitCode = this.command.ExitStatus, TaskScheduler.Default);
    }
    public async Task WaitAsync(CancellationToken cancellationToken)
    {
        if (this.completion == null)
            throw new InvalidOperationException("The process has not been started.");

        try
        {
            await this.completion.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelling the wait also stops the remote command.
            this.Terminate();
            throw;
        }
    }
    public async Task SendInputAsync(string line)
    {
        var stream = this.input ?? throw new InvalidOperationException("The process has not been started.");
        // Flushed right away so the remote side gets the line now.
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n")).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }
    public void Terminate()
    {
        try
        {
            // An InvalidOperationException here is swallowed; before Start this does nothing.
            this.command?.CancelAsync(true, 500);
        }
        catch (InvalidOperationException)
        {
        }
    }
    public void Dispose()
    {
        this.input?.Dispose();
        this.command?.Dispose();
    }

    private static Task ReadLinesAsync(Stream stream, Action<string> line) => Task.Run(async () =>
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (await reader.ReadLineAsync().ConfigureAwait(false) is string l)
            line(l);
    });
}
