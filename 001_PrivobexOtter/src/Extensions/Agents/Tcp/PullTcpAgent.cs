/*
 * Agent described as a listener and identified by InstanceId and UniqueId rather than a host and
 * port. Connections come from the factory registered for PullTcpAgent, and nested copies carry
 * over both identifiers.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Documentation;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.Agents.Tcp;

public sealed class PullTcpAgent : PrivobexAgentBase
{
    public PullTcpAgent() : base() { }
    public PullTcpAgent(bool simulated) : base(simulated) { }
    [Persistent]
    public string? InstanceId { get; set; }
    [Persistent(Encrypted = true)]
    public byte[]? UniqueId { get; set; }
    [Persistent]
    public IEnumerable<string>? AllowedIPAddresses { get; set; }
    public override RichDescription GetDescription() => this.GetDescription(null);
    public override RichDescription GetDescription(IServer? s)
    {
        // A missing or unparsable version leaves ver null and shows "v??". "5.3.0" shows as "v5"
        // because ToString(1) keeps only the major part.
        Version.TryParse(s?.Agent_Version, out var ver);
        var verString = ver?.ToString(1) ?? "??";
        return new RichDescription($"Privobex Agent (v{verString}, listener)");
    }
    protected override ValueTask<AgentConnection> CreateConnectionAsync(bool connect, CancellationToken cancellationToken)
        => AgentConnectionFactory.CreateConnectionAsync(this, connect, cancellationToken);
    /// <summary>
    /// Carries over InstanceId and UniqueId, and applies the requested isolation and identity to
    /// the new instance.
    /// </summary>
    protected override PrivobexAgentBase CreateNestedInstance(bool isolated, string? userName, SecureString? password)
        => new PullTcpAgent(this.Simulated)
        {
            InstanceId = this.InstanceId,
            UniqueId = this.UniqueId,
            Isolated = isolated,
            UserName = userName,
            Password = password
        };
}
