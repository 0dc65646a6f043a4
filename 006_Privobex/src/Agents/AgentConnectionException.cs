using System;

namespace Privobex.Agents;

public sealed class AgentConnectionException : Exception
{
    /// <summary>
    /// Without a given reason, the error is classed as ConnectionRefused.
    /// </summary>
    public AgentConnectionException(string message, AgentConnectionError reason = AgentConnectionError.ConnectionRefused)
        : base(message)
    {
        this.Reason = reason;
    }

    public AgentConnectionError Reason { get; }
}
