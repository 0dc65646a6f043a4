using System;

namespace Privobex.Agents;

/// <summary>
/// An exception thrown on the agent; <see cref="RemoteTypeName"/> is the type it had there.
/// </summary>
public sealed class AgentRemoteException : Exception
{
    public AgentRemoteException(string remoteTypeName, string message)
        : base(message)
    {
        this.RemoteTypeName = remoteTypeName;
        this.Data["RemoteMessage"] = $"{remoteTypeName}: {message}";
    }

    public string RemoteTypeName { get; }
}
