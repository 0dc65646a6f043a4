/*
 * Describes an agent reached by host and port, secured either by SSL or by a stored AES key.
 * GetEndpoint bundles host, port and key for the connection layer. Nested instances reuse these
 * settings with their own isolation and impersonation values.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Documentation;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.Agents.Tcp;

public sealed class TcpAgent : PrivobexAgentBase
{
    public TcpAgent() : base() { }
    public TcpAgent(bool simulated) : base(simulated) { }
    [Persistent]
    [Description("The DNS name or IP address of the remote server.")]
    public string? HostName { get; set; }
    [Persistent]
    [Description("The port of the remote server.")]
    public int Port { get; set; }
    [Persistent]
    [Description("When set, the agent will only connect when the server is configured to use SSL.")]
    public bool SslRequired { get; set; }
    /// <summary>
    /// Stored encrypted by the persistence layer, as the attribute requests.
    /// </summary>
    [Persistent(Encrypted = true)]
    [Description("Specifies the AES encryption key that will be used if SSL is not enabled.")]
    public byte[]? EncryptionKey { get; set; }
    [Persistent]
    public string? InstanceId { get; set; }
    public override RichDescription GetDescription() => this.GetDescription(null);
    public override RichDescription GetDescription(IServer? s)
    {
        // Shows only the major version: an agent at "5.3.0" on host:8080 is described as "Privobex
        // Agent (v5, host:8080)".
        Version.TryParse(s?.Agent_Version, out var ver);
        var verString = ver?.ToString(1) ?? "??";
        return new RichDescription($"Privobex Agent (v{verString}, {this.HostName}:{this.Port})");
    }
    /// <summary>
    /// Passes EncryptionKey through as is, including null.
    /// </summary>
    public AgentEndpoint GetEndpoint()
    {
        return new AgentEndpoint(this.HostName, this.Port, this.EncryptionKey);
    }
    protected override ValueTask<AgentConnection> CreateConnectionAsync(bool connect, CancellationToken cancellationToken)
        => AgentConnectionFactory.CreateConnectionAsync(this, connect, cancellationToken);
    /// <summary>
    /// Copies the addressing and security settings; InstanceId is left unset on the nested copy.
    /// </summary>
    protected override PrivobexAgentBase CreateNestedInstance(bool isolated, string? userName, SecureString? password)
        => new TcpAgent(this.Simulated) 
        { 
            HostName = this.HostName,
            Port = this.Port,
            SslRequired = this.SslRequired,
            EncryptionKey = this.EncryptionKey,
            Isolated = isolated,
            UserName = userName,
            Password = password 
        };
}
