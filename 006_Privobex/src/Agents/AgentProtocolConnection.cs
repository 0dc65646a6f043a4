#nullable enable
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Otter.Tests")]

namespace Privobex.Agents;

/// <summary>
/// The agent protocol: frames of (channel, kind, payload) over one transport, so many requests and their streamed events
/// share a connection. The side that opens a channel sends a request on it; the other side answers with events and a
/// final response or error. Closing a channel from the requesting side cancels its work.
/// </summary>
internal sealed class AgentProtocolConnection : IDisposable
{
    public const int ProtocolVersion = 1;

    private readonly IAgentFrameTransport transport;
    /// <summary>
    /// Serializes whole frames, so concurrent senders never interleave one frame's length prefix or
    /// line with another frame.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new(1, 1);
    private readonly ConcurrentDictionary<int, AgentChannel> channels = new();
    private readonly Func<AgentProtocolConnection, int, string, BinaryReader, CancellationToken, Task>? requestHandler;
    private readonly CancellationTokenSource disposed = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Closed does not run inline on the read
    /// loop or in Dispose.
    /// </summary>
    private readonly TaskCompletionSource<Exception?> closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Incremented from 0, so channel ids start at 1. Interlocked gives concurrent OpenChannel
    /// calls distinct ids.
    /// </summary>
    private int nextChannelId;

    /// <param name="requestHandler">Handles requests the other side sends; null on the requesting side.</param>
    public AgentProtocolConnection(IAgentFrameTransport transport, Func<AgentProtocolConnection, int, string, BinaryReader, CancellationToken, Task>? requestHandler = null)
    {
        this.transport = transport;
        this.requestHandler = requestHandler;
    }

    /// <summary>
    /// Completes when the transport is closed, with the error that closed it, if any.
    /// </summary>
    public Task<Exception?> Closed => this.closed.Task;
    public bool IsClosed => this.closed.Task.IsCompleted;

    /// <summary>
    /// Not awaited; read failures surface through Closed, not to the caller.
    /// </summary>
    public void Start() => _ = Task.Run(this.ReadLoopAsync);

    public AgentChannel OpenChannel()
    {
        // A channel registered after close would never be failed by OnClosed, which runs only
        // once.
        if (this.IsClosed)
            throw new AgentConnectionException("The connection to the agent was closed.", AgentConnectionError.ConnectionRefused);

        var channel = new AgentChannel(this, Interlocked.Increment(ref this.nextChannelId));
        this.channels[channel.Id] = channel;
        return channel;
    }

    public Task SendAsync(int channel, AgentMessageKind kind, Action<BinaryWriter> write)
    {
        // Frame layout: channel id (4 bytes), kind (1 byte), then the payload. The writer leaves
        // the buffer open and flushes on dispose, so ToArray sees every byte.
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
        {
            writer.Write(channel);
            writer.Write((byte)kind);
            write(writer);
        }

        return this.SendFrameAsync(buffer.ToArray());
    }
    public Task SendErrorAsync(int channel, Exception ex) => this.SendAsync(channel, AgentMessageKind.Error, w =>
    {
        // Error payload: type name, message, then the reason as an int. 0 makes the receiver raise
        // an AgentRemoteException instead.
        w.Write(ex.GetType().FullName ?? "Exception");
        w.Write(ex.Message);
        w.Write((int)((ex as AgentConnectionException)?.Reason ?? 0));
    });

    public void Dispose()
    {
        // Any Dispose after the first does nothing.
        if (this.disposed.IsCancellationRequested)
            return;

        // Cancels first to stop the read loop, then closes the transport and fails the open
        // channels with no error.
        this.disposed.Cancel();
        this.transport.Dispose();
        this.OnClosed(null);
    }

    internal void ReleaseChannel(int id, bool notify)
    {
        // Close is sent only if the channel was still registered, so releasing twice sends it
        // once. Send failures are observed and dropped.
        if (this.channels.TryRemove(id, out _) && notify && !this.IsClosed)
            _ = this.SendAsync(id, AgentMessageKind.Close, _ => { }).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task SendFrameAsync(byte[] frame)
    {
        await this.writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await this.transport.SendAsync(frame).ConfigureAwait(false);
        }
        finally
        {
            this.writeLock.Release();
        }
    }

    private async Task ReadLoopAsync()
    {
        var running = new ConcurrentDictionary<int, CancellationTokenSource>();
        Exception? error = null;
        try
        {
            while (!this.disposed.IsCancellationRequested)
            {
                var frame = await this.transport.ReceiveAsync(this.disposed.Token).ConfigureAwait(false);
                // A null frame means the other side closed cleanly, so the loop ends with no
                // error.
                if (frame == null)
                    break;

                var reader = new BinaryReader(new MemoryStream(frame), Encoding.UTF8);
                int id = reader.ReadInt32();
                var kind = (AgentMessageKind)reader.ReadByte();

                // Requests are handled only when a handler was given. Otherwise they fall through
                // to channel delivery, which ignores that kind.
                if (kind == AgentMessageKind.Request && this.requestHandler != null)
                {
                    var op = reader.ReadString();
                    // A token linked to the connection. A Close frame for this id cancels it, and
                    // so does the end of the read loop.
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(this.disposed.Token);
                    running[id] = cts;
                    // Handled on the thread pool so a slow handler does not hold up further
                    // frames. The handler reads its arguments from this frame's reader.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await this.requestHandler(this, id, op, reader, cts.Token).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // A handler failure becomes an Error frame on the same id, unless the
                            // connection has already closed.
                            if (!this.IsClosed)
                                await this.SendErrorAsync(id, ex).ConfigureAwait(false);
                        }
                        finally
                        {
                            running.TryRemove(id, out _);
                            cts.Dispose();
                        }
                    });
                }
                else if (kind == AgentMessageKind.Close && running.TryGetValue(id, out var cts))
                {
                    cts.Cancel();
                }
                else if (this.channels.TryGetValue(id, out var channel))
                {
                    channel.Deliver(kind, reader);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or EndOfStreamException or FormatException or InvalidDataException)
        {
            error = ex;
        }
        finally
        {
            // Requests still running are cancelled whenever reading stops.
            foreach (var cts in running.Values)
                cts.Cancel();

            this.OnClosed(error);
        }
    }

    private void OnClosed(Exception? error)
    {
        // Only the first close, whether from Dispose or the read loop, fails the channels.
        if (!this.closed.TrySetResult(error))
            return;

        foreach (var channel in this.channels.Values)
            channel.Fail(new AgentConnectionException("The connection to the agent was closed." + (error != null ? " " + error.Message : string.Empty), AgentConnectionError.ConnectionRefused));
    }
}

/// <summary>
/// Sent as one byte on the wire, so both sides must agree on these values.
/// </summary>
internal enum AgentMessageKind : byte
{
    Request = 1,
    Response = 2,
    Error = 3,
    Event = 4,
    Close = 5
}

/// <summary>
/// One request and what answers it.
/// </summary>
internal sealed class AgentChannel : IDisposable
{
    private readonly AgentProtocolConnection connection;
    /// <summary>
    /// Continuations run asynchronously so awaiting code does not run on the read loop that
    /// delivers the response.
    /// </summary>
    private readonly TaskCompletionSource<BinaryReader> response = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public AgentChannel(AgentProtocolConnection connection, int id)
    {
        this.connection = connection;
        this.Id = id;
    }

    public int Id { get; }
    /// <summary>
    /// Raised, on the connection's reading thread, for each event the other side sends before its response.
    /// </summary>
    public Action<BinaryReader>? EventReceived { get; set; }

    public Task<BinaryReader> RequestAsync(string op, Action<BinaryWriter>? write, CancellationToken cancellationToken = default)
    {
        // Cancelling the caller's token cancels the task and sends Close, so the other side
        // cancels its work.
        var registration = cancellationToken.Register(() =>
        {
            this.response.TrySetCanceled(cancellationToken);
            this.connection.ReleaseChannel(this.Id, true);
        });
        // The registration is disposed once the response completes, whichever way it completes.
        _ = this.response.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);

        _ = this.connection.SendAsync(this.Id, AgentMessageKind.Request, w =>
        {
            w.Write(op);
            write?.Invoke(w);
        }).ContinueWith(t => this.Fail(t.Exception!.InnerException!), TaskContinuationOptions.OnlyOnFaulted);

        return this.response.Task;
    }

    /// <summary>
    /// Sends Close only while a response is still pending; a finished exchange needs no cancelling.
    /// </summary>
    public void Dispose() => this.connection.ReleaseChannel(this.Id, !this.response.Task.IsCompleted);

    internal void Deliver(AgentMessageKind kind, BinaryReader reader)
    {
        switch (kind)
        {
            case AgentMessageKind.Event:
                // Runs on the read loop, so a slow handler delays every channel of the connection.
                this.EventReceived?.Invoke(reader);
                break;
            case AgentMessageKind.Response:
                // The reader is positioned after the channel and kind, so the caller reads the
                // payload from there. Only the first response or error counts.
                this.response.TrySetResult(reader);
                break;
            case AgentMessageKind.Error:
                var type = reader.ReadString();
                var message = reader.ReadString();
                var reason = (AgentConnectionError)reader.ReadInt32();
                // A nonzero reason keeps the connection error type; otherwise the remote type name
                // and message are kept.
                this.Fail(reason != 0 ? new AgentConnectionException(message, reason) : new AgentRemoteException(type, message));
                break;
        }
    }
    internal void Fail(Exception ex) => this.response.TrySetException(ex);
}

/// <summary>
/// Sends and receives whole frames.
/// </summary>
internal interface IAgentFrameTransport : IDisposable
{
    Task SendAsync(byte[] frame);
    /// <summary>
    /// The next frame, or null when the other side closed the transport.
    /// </summary>
    Task<byte[]?> ReceiveAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Frames on a stream, each preceded by its length (4 bytes, little endian).
/// </summary>
internal sealed class StreamFrameTransport(Stream stream) : IAgentFrameTransport
{
    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 bytes. The length is checked before allocating, so a corrupt
    /// header fails instead of allocating a huge buffer.
    /// </summary>
    private const int MaxFrameLength = 256 * 1024 * 1024;

    public async Task SendAsync(byte[] frame)
    {
        // Header and body are written separately; AgentProtocolConnection's write lock keeps
        // frames from interleaving.
        await stream.WriteAsync(BitConverter.GetBytes(frame.Length)).ConfigureAwait(false);
        await stream.WriteAsync(frame).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }
    public async Task<byte[]?> ReceiveAsync(CancellationToken cancellationToken)
    {
        var header = new byte[4];
        if (!await ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false))
            return null;

        int length = BitConverter.ToInt32(header);
        if (length < 0 || length > MaxFrameLength)
            throw new InvalidDataException("Invalid frame length.");

        var frame = new byte[length];
        if (!await ReadExactlyAsync(frame, cancellationToken).ConfigureAwait(false))
            throw new EndOfStreamException();

        return frame;
    }
    public void Dispose() => stream.Dispose();

    private async Task<bool> ReadExactlyAsync(byte[] buffer, CancellationToken cancellationToken)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false);
            // End of stream before the first byte is a clean close (false). Partway through, the
            // frame is truncated.
            if (n == 0)
            {
                if (read == 0)
                    return false;
                throw new EndOfStreamException();
            }
            read += n;
        }

        return true;
    }
}

/// <summary>
/// Frames as base64 lines, for a text channel such as the standard input and output of a process. Lines that do not
/// start with the frame marker are ignored.
/// </summary>
internal sealed class LineFrameTransport : IAgentFrameTransport
{
    public const string Marker = "#PRVBX:";

    private readonly Func<string, Task> writeLine;
    private readonly Action? close;
    /// <summary>
    /// Unbounded, so LineReceived never blocks whoever feeds it lines.
    /// </summary>
    private readonly Channel<byte[]?> received = Channel.CreateUnbounded<byte[]?>();

    public LineFrameTransport(Func<string, Task> writeLine, Action? close = null)
    {
        this.writeLine = writeLine;
        this.close = close;
    }

    public void LineReceived(string? line)
    {
        // A null line ends the text stream; completing the channel makes ReceiveAsync return null.
        if (line == null)
            this.received.Writer.TryComplete();
        else if (line.StartsWith(Marker, StringComparison.Ordinal))
            this.received.Writer.TryWrite(Convert.FromBase64String(line[Marker.Length..]));
    }

    public Task SendAsync(byte[] frame) => this.writeLine(Marker + Convert.ToBase64String(frame));
    public async Task<byte[]?> ReceiveAsync(CancellationToken cancellationToken)
    {
        // WaitToReadAsync is false once the channel is completed and drained, which gives null.
        return await this.received.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false) && this.received.Reader.TryRead(out var frame) ? frame : null;
    }
    public void Dispose()
    {
        // Completing first makes a pending ReceiveAsync return null before the close callback
        // runs.
        this.received.Writer.TryComplete();
        this.close?.Invoke();
    }
}
