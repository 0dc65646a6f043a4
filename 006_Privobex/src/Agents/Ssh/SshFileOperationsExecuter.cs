#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.IO;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Privobex.Agents.Ssh;

/// <summary>
/// File operations on a Linux machine: SFTP for files, shell commands for copying, deleting trees and zip files.
/// </summary>
internal sealed class SshFileOperationsExecuter(SftpClient sftp, SshAgentClient client) : ILinuxFileOperationsExecuter
{
    public char DirectorySeparator => '/';
    public string NewLine => "\n";

    public string CombinePath(string path1, string path2)
    {
        if (string.IsNullOrEmpty(path1))
            return path2 ?? string.Empty;
        if (string.IsNullOrEmpty(path2))
            return path1;

        // An absolute second path replaces the first, e.g. ("/a/", "b") gives "/a/b" and ("/a",
        // "/b") gives "/b".
        return path2.StartsWith('/') ? path2 : path1.TrimEnd('/') + "/" + path2;
    }

    /// <summary>
    /// Derived from the agent directory, e.g. "/home/u/.privobex-agent/Temp"; nothing is created
    /// here.
    /// </summary>
    public Task<string> GetBaseWorkingDirectoryAsync() => Task.FromResult(client.TempPath.TrimEnd('/') + "/Temp");
    public Task CreateDirectoryAsync(string path) => this.RunAsync("mkdir -p " + Q(path));
    public Task<bool> DirectoryExistsAsync(string path) => this.TestAsync("-d", path);
    public Task<bool> FileExistsAsync(string path) => this.TestAsync("-f", path);
    /// <summary>
    /// -mindepth 1 keeps the directory itself, and a missing directory is not an error.
    /// </summary>
    public Task ClearDirectoryAsync(string path) => this.RunAsync($"if [ -d {Q(path)} ]; then find {Q(path)} -mindepth 1 -delete; fi");
    /// <summary>
    /// -n leaves an existing target untouched.
    /// </summary>
    public Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite) => this.RunAsync($"cp {(overwrite ? "-f" : "-n")} {Q(sourcePath)} {Q(targetPath)}");
    /// <summary>
    /// The old archive is removed first because zip adds to an existing one. After the cd, entries
    /// are relative to sourcePath, and a relative targetFileName also resolves from there.
    /// </summary>
    public Task CreateZipFileAsync(string sourcePath, string targetFileName) => this.RunAsync($"rm -f {Q(targetFileName)} && cd {Q(sourcePath)} && zip -r -q {Q(targetFileName)} .");
    /// <summary>
    /// An empty list runs no command.
    /// </summary>
    public Task DeleteDirectoriesAsync(string[] directoryNames) => directoryNames.Length == 0 ? Task.CompletedTask : this.RunAsync("rm -rf " + string.Join(' ', directoryNames.Select(Q)));
    public Task DeleteFilesAsync(string[] fileNames) => fileNames.Length == 0 ? Task.CompletedTask : this.RunAsync("rm -f " + string.Join(' ', fileNames.Select(Q)));
    public Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite) => this.RunAsync($"mkdir -p {Q(targetPath)} && unzip -q {(overwrite ? "-o" : "-n")} {Q(sourceFileName)} -d {Q(targetPath)}");
    /// <summary>
    /// destFileNames must be at least as long as sourceFileNames. With createDirectory, each target
    /// must contain '/' so its parent can be cut out. Each file is a separate command, and the
    /// first failure stops the batch.
    /// </summary>
    public async Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
    {
        for (int i = 0; i < sourceFileNames.Length; i++)
        {
            var target = this.CombinePath(destDirName, destFileNames[i]);
            if (createDirectory)
                await this.CreateDirectoryAsync(target[..target.LastIndexOf('/')]).ConfigureAwait(false);

            await this.CopyFileAsync(this.CombinePath(sourceDirName, sourceFileNames[i]), target, overwrite).ConfigureAwait(false);
        }
    }
    public async Task<FileAttributes> GetAttributesAsync(string path)
    {
        // Only the directory flag and the owner write bit are mapped; group and other bits are
        // ignored.
        var a = await sftp.GetAttributesAsync(path, default).ConfigureAwait(false);
        var result = a.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal;
        if (!a.OwnerCanWrite)
            result |= FileAttributes.ReadOnly;

        return result;
    }
    public async Task<SlimDirectoryInfo?> GetDirectoryInfoAsync(string path)
    {
        var f = await this.TryGetAsync(path).ConfigureAwait(false);
        return f is { IsDirectory: true } ? new SlimDirectoryInfo(f.FullName, f.LastWriteTimeUtc, FileAttributes.Directory) : null;
    }
    public async Task<SlimFileInfo?> GetFileInfoAsync(string path)
    {
        var f = await this.TryGetAsync(path).ConfigureAwait(false);
        return f is { IsRegularFile: true } ? new SlimFileInfo(f.FullName, f.LastWriteTimeUtc, f.Length, FileAttributes.Normal) : null;
    }
    public async Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask)
    {
        ArgumentNullException.ThrowIfNull(mask);
        var result = new List<SlimFileSystemInfo>();
        // Breadth-first. Directories are queued before the mask test, so a directory that does not
        // match is still searched.
        var pending = new Queue<string>([path]);
        while (pending.TryDequeue(out var dir))
        {
            await foreach (var f in sftp.ListDirectoryAsync(dir, default).ConfigureAwait(false))
            {
                // Skipping these keeps the walk from queuing the same directory again forever.
                if (f.Name is "." or "..")
                    continue;

                if (f.IsDirectory && mask.Recurse)
                    pending.Enqueue(f.FullName);
                if (!mask.IsMatch(f.FullName))
                    continue;

                result.Add(f.IsDirectory ? new SlimDirectoryInfo(f.FullName, f.LastWriteTimeUtc, FileAttributes.Directory) : new SlimFileInfo(f.FullName, f.LastWriteTimeUtc, f.Length, FileAttributes.Normal));
            }
        }

        return result;
    }
    public Task MoveDirectoryAsync(string sourceDirName, string destDirName) => this.RunAsync($"mv {Q(sourceDirName)} {Q(destDirName)}");
    public Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite) => this.RunAsync($"mv {(overwrite ? "-f" : "-n")} {Q(sourceFileName)} {Q(targetFileName)}");
    public async Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess) => await sftp.OpenAsync(path, fileMode, fileAccess, default).ConfigureAwait(false);
    public async Task SetAttributesAsync(string path, FileAttributes fileAttributes)
    {
        // Reads the current attributes so that only the owner write bit changes.
        var a = await sftp.GetAttributesAsync(path, default).ConfigureAwait(false);
        a.OwnerCanWrite = !fileAttributes.HasFlag(FileAttributes.ReadOnly);
        sftp.SetAttributes(path, a);
    }
    public Task SetLastWriteTimeAsync(string path, DateTime lastModified)
    {
        // An Unspecified kind is taken as UTC already.
        sftp.SetLastWriteTimeUtc(path, lastModified.Kind == DateTimeKind.Local ? lastModified.ToUniversalTime() : lastModified);
        return Task.CompletedTask;
    }
    public Task SetFileModeAsync(string path, int mode)
    {
        // The mode's octal digits are read back as a decimal number, e.g. 493 gives "755" and then
        // 755.
        sftp.ChangePermissions(path, Convert.ToInt16(Convert.ToString(mode, 8)));
        return Task.CompletedTask;
    }

    private static string Q(string path) => SshAgentClient.Quote(path ?? throw new ArgumentNullException(nameof(path)));
    private Task RunAsync(string command) => client.RunAsync(command);
    /// <summary>
    /// echo keeps the exit status 0 whether or not the test holds, so RunAsync does not throw for a
    /// false result.
    /// </summary>
    private async Task<bool> TestAsync(string test, string path) => (await client.RunAsync($"if [ {test} {Q(path)} ]; then echo 1; else echo 0; fi").ConfigureAwait(false)).Trim() == "1";
    /// <summary>
    /// Only a missing path gives null; other SFTP errors propagate.
    /// </summary>
    private async Task<ISftpFile?> TryGetAsync(string path)
    {
        try
        {
            return await sftp.GetAsync(path, default).ConfigureAwait(false);
        }
        catch (Renci.SshNet.Common.SftpPathNotFoundException)
        {
            return null;
        }
    }
}
