#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.Agents;

/// <summary>
/// Accepts the TLS connections of pull agents. An agent first sends its unique id; once the server accepts it, the server
/// sends requests over the connection the agent opened.
/// </summary>
public abstract class PrivobexPullAgentServer : IDisposable
{
    /// <summary>
    /// The hello frame is UTF-8 "PULL:" followed by the agent id. A refusal is answered with "NO:"
    /// plus the reason.
    /// </summary>
    internal const string HelloPrefix = "PULL:";
    internal const string Accepted = "OK";

    private readonly TcpListener listener;
    private readonly ConcurrentDictionary<PullAgentHostIdentifier, PullConnection> agents = new();
    private readonly CancellationTokenSource stopping = new();
    private int started;

    protected PrivobexPullAgentServer(IPAddress address, int port) => this.listener = new TcpListener(address, port);

    public void Start()
    {
        // Only the first call starts listening; later calls return at once.
        if (Interlocked.Exchange(ref this.started, 1) != 0)
            return;

        this.listener.Start();
        // The accept loop runs on the thread pool and is not awaited.
        _ = Task.Run(this.AcceptLoopAsync);
    }

    /// <summary>
    /// A client of the connected agent <paramref name="id"/>; disposing it leaves the agent's connection open.
    /// </summary>
    /// <exception cref="AgentConnectionException">The agent is not connected.</exception>
    public PrivobexAgentClient GetAgent(AgentType agentType, PullAgentHostIdentifier id)
    {
        ArgumentNullException.ThrowIfNull(id);
        // A closed connection that is still listed counts as not connected.
        if (!this.agents.TryGetValue(id, out var connection) || connection.Protocol.IsClosed)
            throw new AgentConnectionException($"The agent {id} is not connected.", AgentConnectionError.NotAdvertised);

        var endPoint = connection.EndPoint as IPEndPoint;
        // This client never reconnects, so the endpoint is only descriptive. When the remote end
        // is not an IPEndPoint, it falls back to the id as host and port 1.
        return new PrivobexAgentClient(agentType, connection.Protocol, new AgentEndpoint(endPoint?.Address.ToString() ?? id.UniqueId, endPoint?.Port ?? 1, null), null);
    }
    public MetaAgentClient GetMetaAgent(PullAgentHostIdentifier id) => new(this.GetAgent(AgentType.Default, id));

    public abstract void Log(IMessage message);

    public void Dispose()
    {
        // Cancel first, so that the accept loop returns quietly instead of logging the errors
        // caused by Stop.
        this.stopping.Cancel();
        this.listener.Stop();
        // Disposing each protocol completes the Closed wait in its HandleAsync.
        foreach (var a in this.agents.Values)
            a.Protocol.Dispose();
    }

    protected abstract X509Certificate GetCertificate();
    /// <summary>
    /// Throws to refuse the agent <paramref name="hostIdentifier"/>.
    /// </summary>
    protected abstract Task ValidateConnectionAsync(PullAgentHostIdentifier hostIdentifier, IPullConnection connection, CancellationToken cancellationToken);
    protected virtual void OnConnectionReceived(IPullConnection connection)
    {
    }
    protected virtual void OnDisconnected(IPullConnection connection)
    {
    }

    private async Task AcceptLoopAsync()
    {
        while (!this.stopping.IsCancellationRequested)
        {
            TcpClient tcp;
            try
            {
                tcp = await this.listener.AcceptTcpClientAsync(this.stopping.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // Errors after stopping are expected. Any other accept error is logged and the
                // loop keeps accepting.
                if (this.stopping.IsCancellationRequested)
                    return;

                this.Log(new LogMessageEventArgs(MessageLevel.Warning, "Error accepting an agent connection: " + ex.Message));
                continue;
            }

            // Each connection is handled apart, so a slow handshake does not hold up other
            // accepts.
            _ = Task.Run(() => this.HandleAsync(tcp));
        }
    }

    private async Task HandleAsync(TcpClient tcp)
    {
        var connection = new PullConnection(tcp.Client.RemoteEndPoint!);
        StreamFrameTransport? transport = null;
        try
        {
            // Runs before the TLS handshake, while Protocol is still null. OnDisconnected always
            // follows, from the finally block.
            this.OnConnectionReceived(connection);

            var ssl = new SslStream(tcp.GetStream(), false);
            await ssl.AuthenticateAsServerAsync(this.GetCertificate()).ConfigureAwait(false);
            transport = new StreamFrameTransport(ssl);

            // The 30-second limit begins after the TLS handshake. It covers the hello and the
            // validation.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(this.stopping.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            // A null frame (the stream ended) is treated like a missing hello.
            var hello = await transport.ReceiveAsync(timeout.Token).ConfigureAwait(false);
            var text = hello == null ? null : Encoding.UTF8.GetString(hello);
            if (text == null || !text.StartsWith(HelloPrefix, StringComparison.Ordinal))
                throw new AgentConnectionException("The agent did not identify itself.", AgentConnectionError.ResponseTypeMismatch);

            // A blank id makes the identifier constructor throw; this is logged like any failed
            // connection.
            var id = new PullAgentHostIdentifier(text[HelloPrefix.Length..]);
            try
            {
                await this.ValidateConnectionAsync(id, connection, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The reason is sent before rethrowing, so the agent learns why it was refused.
                await transport.SendAsync(Encoding.UTF8.GetBytes("NO:" + ex.Message)).ConfigureAwait(false);
                throw;
            }

            await transport.SendAsync(Encoding.UTF8.GetBytes(Accepted)).ConfigureAwait(false);

            connection.Protocol = new AgentProtocolConnection(transport);
            connection.Protocol.Start();
            // A reconnect under the same id closes the older connection and replaces it.
            if (this.agents.TryGetValue(id, out var previous))
                previous.Protocol.Dispose();
            this.agents[id] = connection;

            this.Log(new LogMessageEventArgs(MessageLevel.Debug, $"Agent {id} connected from {connection.EndPoint}."));
            await connection.Protocol.Closed.ConfigureAwait(false);
            // Removes the entry only while it is still this connection, so the closing of an older
            // connection does not evict a newer one under the same id.
            this.agents.TryRemove(new KeyValuePair<PullAgentHostIdentifier, PullConnection>(id, connection));
        }
        catch (Exception ex)
        {
            this.Log(new LogMessageEventArgs(MessageLevel.Warning, $"Agent connection from {connection.EndPoint} ended: {ex.Message}"));
            transport?.Dispose();
        }
        finally
        {
            tcp.Dispose();
            this.OnDisconnected(connection);
        }
    }

    private sealed class PullConnection(EndPoint endPoint) : IPullConnection
    {
        /// <summary>
        /// Keys are compared case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, object?> values = new(StringComparer.OrdinalIgnoreCase);

        public EndPoint EndPoint { get; } = endPoint;
        /// <summary>
        /// Set only after the agent is accepted.
        /// </summary>
        public AgentProtocolConnection Protocol { get; set; } = null!;

        public void SetValue(string key, object? value) => this.values[key] = value;
        public bool TryGetValue(string key, [MaybeNullWhen(false)] out object? value) => this.values.TryGetValue(key, out value);
    }
}
