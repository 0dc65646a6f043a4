#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents;

/// <summary>
/// File operations on this machine.
/// </summary>
public class LocalFileOperationsExecuter : IFileOperationsExecuter
{
    public char DirectorySeparator => Path.DirectorySeparatorChar;
    public string NewLine => Environment.NewLine;

    /// <summary>
    /// The directory that relative working directories are under.
    /// </summary>
    public virtual string GetBaseWorkingDirectory() => Path.Combine(Path.GetTempPath(), "PrivobexAgent", "Temp");
    public Task<string> GetBaseWorkingDirectoryAsync() => Task.FromResult(this.GetBaseWorkingDirectory());

    /// <summary>
    /// Null parts count as empty, so CombinePath(null, "a") is "a".
    /// </summary>
    public string CombinePath(string path1, string path2) => Path.Combine(path1 ?? string.Empty, path2 ?? string.Empty);

    public Task CreateDirectoryAsync(string path)
    {
        Directory.CreateDirectory(Required(path));
        return Task.CompletedTask;
    }
    public Task<bool> DirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Required(path)));
    public Task<bool> FileExistsAsync(string path) => Task.FromResult(File.Exists(Required(path)));
    public Task ClearDirectoryAsync(string path)
    {
        // A missing directory is a no-op. The directory itself is kept.
        var dir = new DirectoryInfo(Required(path));
        if (dir.Exists)
        {
            foreach (var file in dir.EnumerateFiles())
            {
                // Clears read-only, which otherwise makes Delete fail on Windows.
                file.Attributes = FileAttributes.Normal;
                file.Delete();
            }
            foreach (var subdir in dir.EnumerateDirectories())
                DeleteDirectory(subdir.FullName);
        }

        return Task.CompletedTask;
    }
    public Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite)
    {
        File.Copy(Required(sourcePath), Required(targetPath), overwrite);
        return Task.CompletedTask;
    }
    public Task CreateZipFileAsync(string sourcePath, string targetFileName)
    {
        // CreateFromDirectory won't overwrite, so an existing target is removed first.
        if (File.Exists(Required(targetFileName)))
            File.Delete(targetFileName);

        // false leaves the base directory out, so entries are relative to sourcePath.
        ZipFile.CreateFromDirectory(Required(sourcePath), targetFileName, CompressionLevel.Optimal, false);
        return Task.CompletedTask;
    }
    public Task DeleteDirectoriesAsync(string[] directoryNames)
    {
        ArgumentNullException.ThrowIfNull(directoryNames);
        // Names that don't exist are skipped silently. The same holds for files below.
        foreach (var dir in directoryNames.Where(Directory.Exists))
            DeleteDirectory(dir);

        return Task.CompletedTask;
    }
    public Task DeleteFilesAsync(string[] fileNames)
    {
        ArgumentNullException.ThrowIfNull(fileNames);
        foreach (var file in fileNames.Where(File.Exists))
        {
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }

        return Task.CompletedTask;
    }
    public Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite)
    {
        ZipFile.ExtractToDirectory(Required(sourceFileName), Required(targetPath), overwrite);
        return Task.CompletedTask;
    }
    public Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
    {
        ArgumentNullException.ThrowIfNull(sourceFileNames);
        ArgumentNullException.ThrowIfNull(destFileNames);
        // Checked before any copy, so a mismatch copies nothing.
        if (sourceFileNames.Length != destFileNames.Length)
            throw new ArgumentException("The source and destination lists must have the same length.");

        for (int i = 0; i < sourceFileNames.Length; i++)
        {
            // createDirectory makes each target's parent, so names may contain subfolders.
            var target = Path.Combine(destDirName, destFileNames[i]);
            if (createDirectory)
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            File.Copy(Path.Combine(sourceDirName, sourceFileNames[i]), target, overwrite);
        }

        return Task.CompletedTask;
    }
    public Task<FileAttributes> GetAttributesAsync(string path) => Task.FromResult(File.GetAttributes(Required(path)));
    public Task<SlimDirectoryInfo?> GetDirectoryInfoAsync(string path)
    {
        var info = new DirectoryInfo(Required(path));
        return Task.FromResult(info.Exists ? new SlimDirectoryInfo(info.FullName, info.LastWriteTimeUtc, info.Attributes) : null);
    }
    public Task<SlimFileInfo?> GetFileInfoAsync(string path)
    {
        var info = new FileInfo(Required(path));
        return Task.FromResult(info.Exists ? new SlimFileInfo(info.FullName, info.LastWriteTimeUtc, info.Length, info.Attributes) : null);
    }
    public Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask)
    {
        ArgumentNullException.ThrowIfNull(mask);
        var dir = new DirectoryInfo(Required(path));
        // Recurse picks the depth. IsMatch is tested against the full path.
        var items = dir.EnumerateFileSystemInfos("*", mask.Recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Where(i => mask.IsMatch(i.FullName))
            .Select<FileSystemInfo, SlimFileSystemInfo>(i => i is FileInfo f
                ? new SlimFileInfo(f.FullName, f.LastWriteTimeUtc, f.Length, f.Attributes)
                : new SlimDirectoryInfo(i.FullName, i.LastWriteTimeUtc, i.Attributes))
            .ToList();

        return Task.FromResult<IList<SlimFileSystemInfo>>(items);
    }
    public Task MoveDirectoryAsync(string sourceDirName, string destDirName)
    {
        Directory.Move(Required(sourceDirName), Required(destDirName));
        return Task.CompletedTask;
    }
    public Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite)
    {
        File.Move(Required(sourceFileName), Required(targetFileName), overwrite);
        return Task.CompletedTask;
    }
    public Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess)
    {
        // Readers allow other readers. Writers get exclusive access.
        var share = fileAccess == FileAccess.Read ? FileShare.Read : FileShare.None;
        return Task.FromResult<Stream>(new FileStream(Required(path), fileMode, fileAccess, share, 4096, FileOptions.Asynchronous));
    }
    public Task SetAttributesAsync(string path, FileAttributes fileAttributes)
    {
        File.SetAttributes(Required(path), fileAttributes);
        return Task.CompletedTask;
    }
    public Task SetLastWriteTimeAsync(string path, DateTime lastModified)
    {
        // Local times are converted. Unspecified times are taken as UTC.
        File.SetLastWriteTimeUtc(Required(path), lastModified.Kind == DateTimeKind.Local ? lastModified.ToUniversalTime() : lastModified);
        return Task.CompletedTask;
    }

    /// <summary>
    /// An empty path is rejected too, reported as ArgumentNullException named "path".
    /// </summary>
    private static string Required(string path) => string.IsNullOrEmpty(path) ? throw new ArgumentNullException(nameof(path)) : path;
    private static void DeleteDirectory(string path)
    {
        // Clears attributes of nested files so the recursive delete isn't stopped by read-only
        // files.
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);

        Directory.Delete(path, true);
    }
}
