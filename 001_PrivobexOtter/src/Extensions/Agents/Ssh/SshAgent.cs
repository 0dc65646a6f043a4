/*
 * Stores SSH connection settings for a Linux server and leaves connection creation to the factory
 * registered for SshAgent.
 */
using System.Threading;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.Agents.Ssh;

public sealed class SshAgent : ConnectingAgent
{
    [Persistent]
    public string? HostName { get; set; }
    [Persistent]
    public int Port { get; set; }
    [Persistent]
    public string? TempPath { get; set; }
    [Persistent]
    public string? CredentialName { get; set; }
    [Persistent]
    public string? CredentialTypeName { get; set; }
    /// <summary>
    /// Port is shown as stored, so an unset port appears as "host:0".
    /// </summary>
    public override RichDescription GetDescription() => new("Linux/SSH (" + this.HostName + ":" + this.Port + ")");
    protected override ValueTask<AgentConnection> CreateConnectionAsync(bool connect, CancellationToken cancellationToken)
        => AgentConnectionFactory.CreateConnectionAsync(this, connect, cancellationToken);
}
