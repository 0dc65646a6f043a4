using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// File operations on an agent's Linux machine.
/// </summary>
public sealed class RemoteLinuxFileOperationsExecuter(PrivobexAgentClient client) : RemoteFileOperationsExecuter(client), ILinuxFileOperationsExecuter
{
    /// <summary>
    /// The client is kept here as well, since the base class field is private.
    /// </summary>
    private readonly PrivobexAgentClient client = client;

    public override char DirectorySeparator => '/';

    public Task SetFileModeAsync(string path, int mode) => this.client.RequestAsync("fs.chmod", w =>
    {
        w.Write(path);
        // The mode is sent as a raw int32, without checks here.
        w.Write(mode);
    });
}
