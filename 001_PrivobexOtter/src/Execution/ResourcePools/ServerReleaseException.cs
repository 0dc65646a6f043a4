/*
 * Exception whose message names the server and why its release failed.
 */
namespace Privobex.Otter.Execution.ResourcePools;

public sealed class ServerReleaseException : Exception
{
    public ServerReleaseException(string serverName, string reason)
        : base("Server '" + serverName + "' release failed: " + reason)
    {
    }
}
