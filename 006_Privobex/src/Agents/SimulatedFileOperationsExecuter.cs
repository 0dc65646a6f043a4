#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents;

/// <summary>
/// Reads through another executer and does nothing for changes, so a simulated run changes no file. A file opened for
/// writing is a stream that discards what is written.
/// </summary>
public sealed class SimulatedFileOperationsExecuter(IFileOperationsExecuter inner) : IFileOperationsExecuter
{
    /// <summary>
    /// Fails at construction rather than on the first delegated call.
    /// </summary>
    private readonly IFileOperationsExecuter inner = inner ?? throw new ArgumentNullException(nameof(inner));

    public char DirectorySeparator => this.inner.DirectorySeparator;
    public string NewLine => this.inner.NewLine;

    public string CombinePath(string path1, string path2) => this.inner.CombinePath(path1, path2);
    public Task<string> GetBaseWorkingDirectoryAsync() => this.inner.GetBaseWorkingDirectoryAsync();
    public Task<bool> DirectoryExistsAsync(string path) => this.inner.DirectoryExistsAsync(path);
    public Task<bool> FileExistsAsync(string path) => this.inner.FileExistsAsync(path);
    public Task<FileAttributes> GetAttributesAsync(string path) => this.inner.GetAttributesAsync(path);
    public Task<SlimDirectoryInfo?> GetDirectoryInfoAsync(string path) => this.inner.GetDirectoryInfoAsync(path);
    public Task<SlimFileInfo?> GetFileInfoAsync(string path) => this.inner.GetFileInfoAsync(path);
    public Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask) => this.inner.GetFileSystemInfosAsync(path, mask);
    /// <summary>
    /// Only an existing file opened read-only reaches the inner executer. Any other mode or access,
    /// including OpenOrCreate with Read, gets a stream that discards writes and reads as empty.
    /// </summary>
    public Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess)
    {
        if (fileAccess == FileAccess.Read && fileMode == FileMode.Open)
            return this.inner.OpenFileAsync(path, fileMode, fileAccess);

        return Task.FromResult<Stream>(Stream.Null);
    }

    /// <summary>
    /// Changes are dropped, so later queries still go to the inner executer and do not see them: a
    /// directory just "created" here still reports as missing.
    /// </summary>
    public Task CreateDirectoryAsync(string path) => Task.CompletedTask;
    public Task ClearDirectoryAsync(string path) => Task.CompletedTask;
    public Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite) => Task.CompletedTask;
    public Task CreateZipFileAsync(string sourcePath, string targetFileName) => Task.CompletedTask;
    public Task DeleteDirectoriesAsync(string[] directoryNames) => Task.CompletedTask;
    public Task DeleteFilesAsync(string[] fileNames) => Task.CompletedTask;
    public Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite) => Task.CompletedTask;
    public Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory) => Task.CompletedTask;
    public Task MoveDirectoryAsync(string sourceDirName, string destDirName) => Task.CompletedTask;
    public Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite) => Task.CompletedTask;
    public Task SetAttributesAsync(string path, FileAttributes fileAttributes) => Task.CompletedTask;
    public Task SetLastWriteTimeAsync(string path, DateTime lastModified) => Task.CompletedTask;
}
