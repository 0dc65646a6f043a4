using System;

namespace Privobex.Agents;

/// <summary>
/// The agent of <see cref="AgentType"/> is not installed or not running.
/// </summary>
public sealed class AgentUnavailableException(AgentType agentType) : Exception($"The {agentType} agent is not available.")
{
    public AgentType AgentType { get; } = agentType;
}
