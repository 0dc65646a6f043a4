/*
 * Holds a server's operating system name in a nullable property marked for persistence.
 */
using Privobex.Serialization;

namespace Privobex.Otter.Servers;

public sealed class ServerInformation
{
    [Persistent]
    public string? OperatingSystem { get; set; }
}
