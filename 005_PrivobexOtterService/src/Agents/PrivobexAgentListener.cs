/*
 * Runs the pull-agent TCP server on all interfaces, as a lazily created singleton that exists only
 * when the listener is enabled in configuration. Each incoming connection gets a database
 * connection record, and its id is stored on the connection. Validation and disconnect then use
 * that id to mark the record refused ("R") or disconnected ("D"). An agent is accepted only if an
 * active server is configured as a pull TCP agent with a matching unique id. TLS uses a
 * certificate from the local machine store, picked by the configured thumbprint.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Privobex.Agents;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensions.Agents.Tcp;

namespace Privobex.Otter.Service.Agents;

internal sealed class PrivobexAgentListener : PrivobexPullAgentServer
{
    /// <summary>
    /// Evaluated once. A null value means the listener is disabled, and Instance then throws
    /// instead of returning null.
    /// </summary>
    private static readonly Lazy<PrivobexAgentListener?> instance = new(CreateListener);
    private static readonly IMessage logTemplate = Logger.CreateTemplate("Agent Listener");

    public PrivobexAgentListener(int port) : base(IPAddress.Any, port)
    {
    }

    public static PrivobexAgentListener Instance => instance.Value ?? throw new InvalidOperationException("The agent listener is not enabled.");

    public override void Log(IMessage message) => Logger.Log(message, logTemplate);

    protected override X509Certificate GetCertificate()
    {
        var thumbprint = OtterConfig.Agents.ListenerCertificateThumbprint;
        if (string.IsNullOrWhiteSpace(thumbprint))
            throw new InvalidOperationException("ListenerCertificateThumbprint configuration value is not set.");

        // X509Store built from a StoreLocation alone opens the personal ("My") store.
        using var store = new X509StoreWrapper(new X509Store(StoreLocation.LocalMachine));
        store.Value.Open(OpenFlags.OpenExistingOnly);
        foreach (var c in store.Value.Certificates)
        {
            // Thumbprints are compared case-insensitively, so upper- and lower-case hex forms from
            // configuration both match.
            if (string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                return c;
        }

        throw new InvalidOperationException("Could not find a certificate with the specified thumbprint.");
    }

    protected override async Task ValidateConnectionAsync(PullAgentHostIdentifier hostIdentifier, IPullConnection connection, CancellationToken cancellationToken)
    {
        var agents = await DB.Servers_GetServersAsync(IncludeInactive_Indicator: YNIndicator.No);
        // A cheap text check on the stored configuration narrows the servers before each one is
        // built into an agent object.
        foreach (var a in agents.Where(s => s.Agent_Configuration.Contains(typeof(PullTcpAgent).FullName!, StringComparison.Ordinal)).ToList())
        {
            using var agent = OtterAgent.Create(a);
            if (agent is PullTcpAgent pullTcpAgent
                && pullTcpAgent.UniqueId != null
                && new PullAgentHostIdentifier(pullTcpAgent.UniqueId).Equals(hostIdentifier))
            {
                // A match accepts the connection with no database update; the record keeps its
                // state from creation.
                return;
            }
        }

        // The id exists only if OnConnectionReceived ran for this connection; without it the
        // refusal is still thrown but not recorded.
        if (connection.TryGetValue("id", out var value) && value is int id)
        {
            DB.AgentConnections_UpdateConnection(id, DateTime.UtcNow, "R", "Connection refused from unknown Privobex Agent.");
        }

        throw new AgentConnectionException("Connection refused from unknown Privobex Agent.");
    }

    protected override void OnConnectionReceived(IPullConnection connection)
    {
        // The record is keyed by the remote endpoint text, and the id is saved on the connection
        // for later status updates.
        var id = DB.AgentConnections_CreateConnection(connection.EndPoint.ToString());
        connection.SetValue("id", id);
    }
    protected override void OnDisconnected(IPullConnection connection)
    {
        if (connection.TryGetValue("id", out var value) && value is int id)
        {
            DB.AgentConnections_UpdateConnection(id, DateTime.UtcNow, "D", null);
        }
    }

    private static PrivobexAgentListener? CreateListener()
    {
        if (!OtterConfig.Agents.ListenerEnabled)
            return null;

        return new PrivobexAgentListener(OtterConfig.Agents.ListenerPort);
    }

    /// <summary>
    /// Lets a using statement dispose the X509Store; Value may be null, so Dispose checks it.
    /// </summary>
    private readonly struct X509StoreWrapper(X509Store store) : IDisposable
    {
        public X509Store Value { get; } = store;
        public void Dispose() => this.Value?.Dispose();
    }
}
