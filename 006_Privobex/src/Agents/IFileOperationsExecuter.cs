#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents;

/// <summary>
/// File system access on the server an agent runs on. Paths use the server's conventions (<see cref="DirectorySeparator"/>).
/// </summary>
public interface IFileOperationsExecuter
{
    char DirectorySeparator { get; }
    string NewLine { get; }

    string CombinePath(string path1, string path2);
    Task<string> GetBaseWorkingDirectoryAsync();
    Task CreateDirectoryAsync(string path);
    Task<bool> DirectoryExistsAsync(string path);
    Task<bool> FileExistsAsync(string path);
    /// <summary>
    /// Deletes everything inside the directory, keeping the directory itself.
    /// </summary>
    Task ClearDirectoryAsync(string path);
    Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite);
    Task CreateZipFileAsync(string sourcePath, string targetFileName);
    Task DeleteDirectoriesAsync(string[] directoryNames);
    Task DeleteFilesAsync(string[] fileNames);
    Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite);
    Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory);
    Task<FileAttributes> GetAttributesAsync(string path);
    /// <summary>
    /// Returns null when the directory doesn't exist.
    /// </summary>
    Task<SlimDirectoryInfo?> GetDirectoryInfoAsync(string path);
    /// <summary>
    /// Returns null when the file doesn't exist.
    /// </summary>
    Task<SlimFileInfo?> GetFileInfoAsync(string path);
    Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask);
    Task MoveDirectoryAsync(string sourceDirName, string destDirName);
    Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite);
    Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess);
    Task SetAttributesAsync(string path, FileAttributes fileAttributes);
    Task SetLastWriteTimeAsync(string path, DateTime lastModified);
}
