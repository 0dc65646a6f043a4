#nullable enable
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.Agents;

/// <summary>
/// Work sent to an agent and run there. A job writes its own state with <see cref="Serialize"/>; the agent creates the job
/// type with its parameterless constructor and reads it with <see cref="Deserialize"/>. Messages it logs on the agent
/// are raised on the calling side through <see cref="MessageLogged"/>.
/// </summary>
public abstract class RemoteJob : ILogSink
{
    public event EventHandler<LogMessageEventArgs>? MessageLogged;

    public abstract Task<object?> ExecuteAsync(CancellationToken cancellationToken);
    public abstract void Serialize(Stream stream);
    public abstract void Deserialize(Stream stream);
    public abstract void SerializeResponse(Stream stream, object? result);
    public abstract object? DeserializeResponse(Stream stream);

    public void Log(IMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        this.MessageLogged?.Invoke(this, message as LogMessageEventArgs ?? new LogMessageEventArgs(message.Level, message.Message, message.Category, message.Details));
    }
}
