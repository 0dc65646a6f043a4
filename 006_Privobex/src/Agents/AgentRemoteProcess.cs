#nullable enable
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// A process started on an agent; its output lines arrive as events of its channel.
/// </summary>
internal sealed class AgentRemoteProcess(PrivobexAgentClient client, RemoteProcessStartInfo startInfo) : IRemoteProcess
{
    private AgentChannel? channel;
    private Task<BinaryReader>? completion;

    public event EventHandler<ProcessDataReceivedEventArgs>? OutputDataReceived;
    public event EventHandler<ProcessDataReceivedEventArgs>? ErrorDataReceived;

    public int? ExitCode { get; private set; }

    public void Start()
    {
        if (this.channel != null)
            throw new InvalidOperationException("The process has already been started.");

        this.channel = client.Open();
        this.channel.EventReceived = e =>
        {
            var isError = e.ReadBoolean();
            var args = new ProcessDataReceivedEventArgs(e.ReadString());
            (isError ? this.ErrorDataReceived : this.OutputDataReceived)?.Invoke(this, args);
        };
        this.completion = this.channel.RequestAsync("process", w =>
        {
            w.Write(startInfo.FileName);
            w.WriteNullable(startInfo.Arguments);
            w.WriteNullable(startInfo.WorkingDirectory);
            w.Write(startInfo.EnvironmentVariables.Count);
            foreach (var v in startInfo.EnvironmentVariables)
            {
                w.Write(v.Key);
                w.Write(v.Value);
            }
        });
    }
    public async Task WaitAsync(CancellationToken cancellationToken)
    {
        if (this.completion == null)
            throw new InvalidOperationException("The process has not been started.");

        try
        {
            var r = await this.completion.WaitAsync(cancellationToken).ConfigureAwait(false);
            this.ExitCode = r.ReadInt32();
        }
        catch (OperationCanceledException)
        {
            this.Terminate();
            throw;
        }
    }
    public Task SendInputAsync(string line) => throw new NotSupportedException("Standard input is not forwarded to processes on an agent.");
    public void Terminate() => this.channel?.Dispose();
    public void Dispose() => this.channel?.Dispose();
}
