namespace Privobex.Agents;

/// <summary>
/// Which service of an agent a client talks to: the agent that runs work for a product, the agent hosted by another
/// process, or the default.
/// </summary>
public enum AgentType : byte
{
    Default = 0,
    Hosted = 1,
    Otter = 2
}
