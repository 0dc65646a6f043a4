/*
 * Agent for the machine running the host process. Each connection request returns a new in-process
 * LocalAgentConnection, and the connect flag and cancellation token are not used.
 */
using System.Threading;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.Agents.Local;

public sealed class LocalAgent : ConnectingAgent
{
    public LocalAgent() : base() { }
    public LocalAgent(bool simulated) : base(simulated) { }
    /// <summary>
    /// Changes only the description, from "Local Server" to "Demo Server".
    /// </summary>
    [Persistent]
    public bool DemoMode { get; set; }
    public override RichDescription GetDescription() => new(this.DemoMode ? "Demo Server" : "Local Server");
    protected override ValueTask<AgentConnection> CreateConnectionAsync(bool connect, CancellationToken cancellationToken)
        => new(new LocalAgentConnection(this.Simulated));
}
