#nullable enable
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// Starts processes on the agent's machine and reads its environment.
/// </summary>
public interface IRemoteProcessExecuter
{
    IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo);
    Task<string?> GetEnvironmentVariableValueAsync(string name);
}
