#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// A process on the agent's machine; output lines are raised as they are read.
/// </summary>
public interface IRemoteProcess : IDisposable
{
    event EventHandler<ProcessDataReceivedEventArgs>? OutputDataReceived;
    event EventHandler<ProcessDataReceivedEventArgs>? ErrorDataReceived;

    /// <summary>
    /// The exit code once the process has exited; otherwise null.
    /// </summary>
    int? ExitCode { get; }

    void Start();
    Task WaitAsync(CancellationToken cancellationToken);
    Task SendInputAsync(string line);
    void Terminate();
}
