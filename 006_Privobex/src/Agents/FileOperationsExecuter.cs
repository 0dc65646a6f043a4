#nullable enable
using System;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// Helpers over <see cref="IFileOperationsExecuter"/>.
/// </summary>
public static class FileOperationsExecuter
{
    /// <summary>
    /// Single-name form of the batch delete. The name is passed unchecked as the only element of
    /// the array.
    /// </summary>
    public static Task DeleteFileAsync(this IFileOperationsExecuter fileOps, string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileOps);
        return fileOps.DeleteFilesAsync([fileName]);
    }
    public static Task DeleteDirectoryAsync(this IFileOperationsExecuter fileOps, string directoryName)
    {
        ArgumentNullException.ThrowIfNull(fileOps);
        return fileOps.DeleteDirectoriesAsync([directoryName]);
    }
}
