using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// File operations on a Linux machine, with its file modes.
/// </summary>
public interface ILinuxFileOperationsExecuter : IFileOperationsExecuter
{
    /// <summary>
    /// Sets the permission bits of a file or directory, e.g. 0755 (octal).
    /// </summary>
    Task SetFileModeAsync(string path, int mode);
}
